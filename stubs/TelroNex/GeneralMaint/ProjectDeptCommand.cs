// Stand-in for the accounting product's TelroNex.GeneralMaint.Project.ProjectDeptCommand with its
// ProjectType and ProjectLevel enums: projects kept in the Project table, a sub-project under a
// parent project (see MaintenanceCommand).
using System;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.GeneralMaint.Project
{
    public enum ProjectType
    {
        Project
    }

    public enum ProjectLevel
    {
        Top,
        Sub
    }

    public class ProjectDeptCommand : MaintenanceCommand
    {
        private ProjectDeptCommand(DBSetting dbSetting) : base(dbSetting, "Project", "ProjNo") { }
        public static ProjectDeptCommand Create(ProjectType projectType, UserSession userSession) { return new ProjectDeptCommand(userSession.DBSetting); }
        public MaintenanceRecord GetProject(string code) { return GetRecord(code); }
        public void SaveProject(MaintenanceRecord record) { record.Save(); }

        /// <summary>
        /// A sub-project's parent must be a project of the book.
        /// </summary>
        public MaintenanceRecord NewProject(ProjectLevel level, string parentProjNo)
        {
            MaintenanceRecord project = NewRecord();
            if (level == ProjectLevel.Sub)
            {
                if (GetRecord(parentProjNo) == null) throw new InvalidOperationException("Parent project was not found: " + parentProjNo);
                project.Row["ParentProjNo"] = parentProjNo;
            }
            return project;
        }
    }
}
