namespace Evritra.Voice.AddinMessage
{
    /// <summary>
    /// A message on the add-in channel, as JSON: {"Msg":"...","Command":"...","Content":"..."}.
    /// </summary>
    public class AddinMsgData
    {
        public string Msg { get; set; }

        public string Command { get; set; }

        public string Content { get; set; }
    }

    /// <summary>
    /// Content of the "Connect"/"Connect_Register" message.
    /// </summary>
    public class AddinRegisterData
    {
        public string AddinName { get; set; }
    }

    /// <summary>
    /// Reply to a registration.
    /// </summary>
    public class AddinRegisterResultData
    {
        public bool Result { get; set; }

        public string ErrorMsg { get; set; }
    }

    public enum AddinMsgServerState
    {
        Server_Starting,
        Server_Endding,
        Server_Break,
        Client_DisConnect,
    }

    /// <summary>
    /// Receives the client's reply to a message the host sent.
    /// </summary>
    public delegate void AddinMsgCallback(string reply);

    public delegate void AddinMessageEventHandler(AddinMsgContext ctx, string message, ushort serialNum);

    public delegate void AddinMsgStateEventHandler(AddinMsgServerState state, object data);
}
