namespace DataRecover
{
    static class Sys
    {
        /// <summary>
        /// The one message manager: Program posts through it, the main window registers on it.
        /// </summary>
        public static MessageManager Message = new MessageManager();
    }
}
