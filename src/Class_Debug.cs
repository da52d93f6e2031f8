namespace HyperV_Mon
{
    /// <summary>
    /// Debug levels passed to Window1.DbgLog.WrtMsg.
    /// </summary>
    public static class Class_Debug
    {
        public const int c_D___1 = 1;
        public const int c_D___5 = 5;
    }
}
