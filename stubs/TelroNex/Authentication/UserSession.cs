// Stand-in for the accounting product's TelroNex.Authentication.UserSession: a login to one
// account book, checked against the book's Users table.
using System;
using TelroNex.Data;

namespace TelroNex.Authentication
{
    public class UserSession
    {
        public UserSession(DBSetting dbSetting)
        {
            DBSetting = dbSetting;
        }

        public DBSetting DBSetting { get; private set; }
        public string LoginUserID { get; private set; }
        public bool IsLoggedIn { get { return LoginUserID != null; } }
        public static UserSession CurrentUserSession { get; private set; }

        /// <summary>
        /// False for an unknown user or a wrong password; user IDs ignore case, passwords do not.
        /// </summary>
        public bool Login(string userId, string password)
        {
            var users = DBSetting.Store.Query("SELECT UserID FROM Users WHERE UPPER(UserID) = UPPER(?) AND Password = ? AND IsActive = 'T'", new object[] { userId ?? "", password ?? "" });
            if (users.Rows.Count == 0) return false;
            LoginUserID = Convert.ToString(users.Rows[0]["UserID"]);
            return true;
        }

        public void SetAsCurrent()
        {
            if (!IsLoggedIn) throw new InvalidOperationException("The user session is not logged in.");
            CurrentUserSession = this;
        }

        public void Logout()
        {
            LoginUserID = null;
            if (CurrentUserSession == this) CurrentUserSession = null;
        }
    }
}
