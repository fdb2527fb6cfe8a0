namespace PostProcessBelberelCRM
{
    /// <summary>
    /// The recipient types of SContactInfo.Type, numbered as the script API numbers them.
    /// </summary>
    internal static class CdoRecipientType
    {
        public const int Originator = 0;
        public const int MAPI_TO = 1;
        public const int CC = 2;
        public const int BCC = 3;
    }
}
