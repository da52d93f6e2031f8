namespace HyperV_Mon
{
    /// <summary>
    /// Debug levels passed to Window1.DbgLog.WrtMsg: errors at 1, their connection and query
    /// details at 5.
    /// </summary>
    public static class Class_Debug
    {
        public const int c_Debug_Error = 1;
        public const int c_Debug_Detail = 5;
    }
}
