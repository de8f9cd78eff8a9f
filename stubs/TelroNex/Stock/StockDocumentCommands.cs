// Stand-in for the accounting product's eight stock document commands,
// TelroNex.Stock.<Document>.<Document>Command: each names its table and document number prefix
// (see StockDocumentCommand).
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.Stock.StockAdjustment
{
    public class StockAdjustmentCommand : StockDocumentCommand
    {
        private StockAdjustmentCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "StockAdjustment", "SA")
        {
        }

        public static StockAdjustmentCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new StockAdjustmentCommand(userSession, dbSetting);
        }
    }
}

namespace TelroNex.Stock.StockReceive
{
    public class StockReceiveCommand : StockDocumentCommand
    {
        private StockReceiveCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "StockReceive", "SR")
        {
        }

        public static StockReceiveCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new StockReceiveCommand(userSession, dbSetting);
        }
    }
}

namespace TelroNex.Stock.StockIssue
{
    public class StockIssueCommand : StockDocumentCommand
    {
        private StockIssueCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "StockIssue", "SI")
        {
        }

        public static StockIssueCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new StockIssueCommand(userSession, dbSetting);
        }
    }
}

namespace TelroNex.Stock.StockTransfer
{
    public class StockTransferCommand : StockDocumentCommand
    {
        private StockTransferCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "StockTransfer", "ST")
        {
        }

        public static StockTransferCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new StockTransferCommand(userSession, dbSetting);
        }
    }
}

namespace TelroNex.Stock.StockUOMConversion
{
    public class StockUOMConversionCommand : StockDocumentCommand
    {
        private StockUOMConversionCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "StockUOMConversion", "SC")
        {
        }

        public static StockUOMConversionCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new StockUOMConversionCommand(userSession, dbSetting);
        }
    }
}

namespace TelroNex.Stock.StockTake
{
    public class StockTakeCommand : StockDocumentCommand
    {
        private StockTakeCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "StockTake", "SK")
        {
        }

        public static StockTakeCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new StockTakeCommand(userSession, dbSetting);
        }
    }
}

namespace TelroNex.Stock.StockWriteOff
{
    public class StockWriteOffCommand : StockDocumentCommand
    {
        private StockWriteOffCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "StockWriteOff", "SW")
        {
        }

        public static StockWriteOffCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new StockWriteOffCommand(userSession, dbSetting);
        }
    }
}

namespace TelroNex.Stock.StockUpdateCost
{
    public class StockUpdateCostCommand : StockDocumentCommand
    {
        private StockUpdateCostCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "StockUpdateCost", "SU")
        {
        }

        public static StockUpdateCostCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new StockUpdateCostCommand(userSession, dbSetting);
        }
    }
}
