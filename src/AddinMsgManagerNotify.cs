/*
 * Declares the callback shapes and notification kinds that AddinMsgManager raises.
 */
using Evritra.Voice.AddinMessage;

namespace Evritra.Voice.Addin
{
    public delegate void AddinMsgManagerEventHander(string addinName, AddinMsgData data, ushort serialNum);

    /// <summary>
    /// ClientLogin/ClientLogout carry the addin name and context; ServerStart/ServerStop pass
    /// nulls.
    /// </summary>
    public enum AddinMsgManagerNotify
    {
        ServerStart,
        ServerStop,
        ClientLogin,
        ClientLogout,
    };

    public delegate void AddinMsgManagerStateEventHanler(AddinMsgManagerNotify notify, string addinName, object objPara, int nPara);

}
