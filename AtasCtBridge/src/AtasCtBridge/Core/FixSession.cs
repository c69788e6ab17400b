/*
 * Numeric FIX tag numbers and the string codes of enumerated field values, grouped by use: session
 * header and logon, order entry, security list, position reconcile, mass order status,
 * cancel/replace and business reject. Both classes hold only constants, so changing a value
 * changes every message that uses it.
 */
namespace AtasCtBridge.Core
{
    public static class FixTag
    {
        public const int MsgType = 35;
        public const int SenderCompID = 49;
        public const int TargetCompID = 56;
        public const int TargetSubID = 57;
        public const int SenderSubID = 50;
        public const int MsgSeqNum = 34;
        public const int SendingTime = 52;
        public const int TestReqID = 112;
        public const int EncryptMethod98 = 98;
        public const int HeartBtInt108 = 108;
        public const int Username553 = 553;
        public const int Password554 = 554;
        /// <summary>
        /// Per the FIX standard, every message opens with BeginString (8) then BodyLength (9), and
        /// closes with CheckSum (10).
        /// </summary>
        public const int BeginString = 8;
        public const int BodyLength = 9;
        public const int CheckSum = 10;

        // 下单 / OCO / reconcile
        public const int ClOrdID = 11;
        public const int OrderID = 37;
        public const int OrderQty = 38;
        public const int OrdType = 40;          // 1=Market,2=Limit,3=Stop
        public const int Price = 44;
        public const int Side = 54;             // 1=Buy,2=Sell
        public const int Symbol = 55;
        public const int TimeInForce = 59;
        public const int TransactTime = 60;
        public const int StopPx = 99;           // SL/TP price

        // 行情 / 符号目录
        public const int SecurityIDSource = 22;
        public const int SecurityReqID = 320;
        public const int SecurityResponseID = 322;
        public const int SecurityListRequestType = 559;
        /// <summary>
        /// In the FIX standard NoRelatedSym counts the entries of a repeating group, as NoPositions
        /// does below.
        /// </summary>
        public const int NoRelatedSym = 146;
        public const int SymbolName = 1007;
        public const int SymbolDigits = 1008;
        public const int Designation = 494;
        public const int PosReqID = 710;

        // 持仓 reconcile
        public const int PosMaintRptID = 721;
        public const int TotalNumPosReports = 727;
        public const int PosReqResult = 728;          // 0=Valid
        public const int LongQty = 704;
        public const int ShortQty = 705;
        public const int NoPositions = 702;

        // 挂单列表
        public const int MassStatusReqID = 584;
        public const int MassStatusReqType = 585;


        // 改/撤单
        public const int OrigClOrdID = 41;
        public const int ExecType = 150;              // 4=Cancelled
        public const int OrdStatus = 39;              // 4=Cancelled 8=Rejected
        public const int Text58 = 58;

        public const int BusinessRejectRefID = 379;
        public const int BusinessRejectReason = 380;
    }

    /// <summary>
    /// These are codes written as field values: the Side codes go in tag 54, OrdType codes in tag
    /// 40 and TimeInForce codes in tag 59. FIX carries field values as text, which is why they are
    /// strings.
    /// </summary>
    public static class FixEnum
    {
        public const string SideBuy = "1";
        public const string SideSell = "2";
        public const string OrdTypeMarket = "1";
        public const string OrdTypeLimit = "2";
        public const string OrdTypeStop = "3";
        /// <summary>
        /// In the FIX standard TimeInForce 0 is Day and 1 is Good Till Cancel.
        /// </summary>
        public const string TimeInForceDay = "0";
        public const string TimeInForceGtc = "1";
    }
}
