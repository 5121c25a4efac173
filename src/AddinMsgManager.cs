/*
 * Gates addin connections coming through a pipe message server and relays their traffic to the
 * rest of the program. An addin can register by name only if its manifest was first put on the
 * subscribe list and its client passes a certificate check; after that, its messages go to
 * MessageEvent. Initial hooks the server's message and state events and starts the channel, and
 * Uninitial undoes this. Registrations live in a name-to-context dictionary that is locked on
 * itself. A server stop or break empties that dictionary, and a client disconnect removes only
 * that client's own entry.
 */
using System;
using System.Collections.Generic;
using Evritra.Voice.AddinMessage;
using Evritra.Voice.Common;
using Evritra.Voice.Utilities.Addin;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace Evritra.Voice.Addin
{
    // Class for callback registered addin 
    internal class AddinMsgManager
    {
        /// <summary>
        /// Tag passed to every Logger call to mark where the entry came from.
        /// </summary>
        private static readonly string ClassName = "AddinMsgManager";
        private static AddinMsgManager _sInstance = null;
        private static object _sLock = new object();

        /// <summary>
        /// Double-checked locking: the outer test skips the lock once the instance exists, and the
        /// inner test stops two racing threads from each creating one.
        /// </summary>
        public static AddinMsgManager Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new AddinMsgManager();
                        }
                    }
                }
                return _sInstance;
            }
        }

        /// <summary>
        /// Constructor. private
        /// </summary>
        private AddinMsgManager() { }

        /// <summary>
        /// Disptacher data received evnt to calback
        /// </summary>
        public AddinMsgManagerEventHander MessageEvent;

        /// <summary>
        /// Dispatch server and client state notifications to callback
        /// </summary>
        public AddinMsgManagerStateEventHanler NotifyEvent;

        // Connected addin list
        private Dictionary<string, AddinMsgContext> _registeredAddins = new Dictionary<string, AddinMsgContext>();

        // Subscribed addin list, if not subscribed, reject;
        private Dictionary<string, AddinManifest> _subscribedAddins = new Dictionary<string, AddinManifest>();

        /// <summary>
        /// RegisterWindowMessage returns the same id for the same string in every process, so
        /// addins that register the endpoint string can recognise the broadcast sent when the
        /// server starts.
        /// </summary>
        private readonly int AddinMsgServerStartMsg = NativeHelper.RegisterWindowMessage(AddinConfigUtil.AddinsServerEndpoint);

        /// <summary>
        /// Init message manager and start the message channel
        /// </summary>
        /// <returns></returns>
        public bool Initial()
        {
            // Handlers are attached before StartChannel so that events raised as soon as the
            // channel starts reach this class.
            AddinMsgServer.Instance.AddinMessageEvent += OnAddinClientMessageEvent;
            AddinMsgServer.Instance.AddinMsgStateEvent += OnAddinClientStateEvent;
            AddinMsgServer.Instance.StartChannel(true);
            return true;
        }

        /// <summary>
        /// Uninit and release resource
        /// </summary>
        public void Uninitial()
        {
            // Only the subscribe list is cleared here; the registration dictionary is emptied by
            // the Server_Endding/Server_Break branch of the state handler.
            _subscribedAddins.Clear();
            AddinMsgServer.Instance.StopChannel();
            AddinMsgServer.Instance.AddinMessageEvent -= OnAddinClientMessageEvent;
            AddinMsgServer.Instance.AddinMsgStateEvent -= OnAddinClientStateEvent;
        }

        /// <summary>
        /// Checks the subscribe list by name only; null or empty names give false.
        /// </summary>
        public bool IsAddinSubscribed(string addinName)
        {
            return !string.IsNullOrEmpty(addinName) && _subscribedAddins.ContainsKey(addinName);
        }

        public bool IsAddinRegistered(string addinName)
        {
            // Locks on the same dictionary object as registration, disconnect handling and
            // SendMessage, so the answer is consistent with those updates.
            lock (_registeredAddins)
            {
                return !string.IsNullOrEmpty(addinName) && _registeredAddins.ContainsKey(addinName);
            }
        }

        /// <summary>
        /// Send message to asigned addin
        /// </summary>
        /// <param name="message"></param>
        /// <param name="addinName"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public bool SendMessage(string message, string addinName, AddinMsgCallback callback = null)
        {
            // A null addinName makes ContainsKey throw ArgumentNullException, which is caught,
            // logged and turned into false, as is an unregistered name; otherwise the server's own
            // result is returned.
            try
            {
                lock (_registeredAddins)
                {
                    if (_registeredAddins.ContainsKey(addinName))
                    {
                        // Sending inside the lock keeps a concurrent re-registration or disconnect
                        // from swapping the context while it is in use.
                        return AddinMsgServer.Instance.SendMessage(_registeredAddins[addinName], message, callback);
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(ClassName, "SendMessage", "exception is {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Add addin to subsrcibe list
        /// </summary>
        /// <param name="addinManifests"></param>
        internal void SubscribeAddins(List<AddinManifest> addinManifests)
        {
            // A null list is ignored; each manifest goes through the same filter as a single
            // subscribe.
            if (addinManifests == null)
            {
                return;
            }
            foreach (var manifest in addinManifests)
            {
                SubscribeAddin(manifest);
            }
        }

        /// <summary>
        /// add addin to subscribe list
        /// </summary>
        /// <param name="manifest"></param>
        internal void SubscribeAddin(AddinManifest manifest)
        {
            // A manifest passes only with a name and SupportPipe equal to "true" ignoring case, so
            // "TRUE" is accepted while "yes" or "1" is skipped.
            if (manifest == null
                || string.IsNullOrEmpty(manifest.Name)
                || string.IsNullOrEmpty(manifest.SupportPipe)
                || !string.Equals(manifest.SupportPipe, "true", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Instance.Info(ClassName, "SubscribeAddin", "Skip, as can't get addin name or unsupport pipe");
                return;
            }
            // For duplicate names the first manifest is kept and later ones are skipped, not
            // swapped in.
            if (_subscribedAddins.ContainsKey(manifest.Name))
            {
                Logger.Instance.Info(ClassName, "SubscribeAddin", "Skip, as the addin is already subscribed");
                return;
            }
            _subscribedAddins.Add(manifest.Name, manifest);
        }

        /// <summary>
        /// Remove a addin from subscribe list
        /// </summary>
        /// <param name="manifest"></param>
        internal void UnsubscribeAddin(AddinManifest manifest)
        {
            // Same filter as SubscribeAddin, so a manifest that could never be subscribed is
            // skipped here too.
            if (manifest == null
                || string.IsNullOrEmpty(manifest.Name)
                || string.IsNullOrEmpty(manifest.SupportPipe)
                || !string.Equals(manifest.SupportPipe, "true", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Instance.Info(ClassName, "UnsubscribeAddin", "Skip, as can't get addin name or unsupport pipe");
                return;
            }
            if (!_subscribedAddins.ContainsKey(manifest.Name))
            {
                Logger.Instance.Info(ClassName, "UnsubscribeAddin", "Skip, as the addin not contain " + manifest.Name);
                return;
            }
            // Registrations that already exist stay in place; removal only blocks future register
            // requests under this name.
            _subscribedAddins.Remove(manifest.Name);
        }

        /// <summary>
        /// Every incoming message is parsed as AddinMsgData; a Connect/Connect_Register pair is a
        /// registration request, and any other message is forwarded only from a context carrying a
        /// registered name.
        /// </summary>
        private void OnAddinClientMessageEvent(AddinMsgContext ctx, string message, ushort serialnum)
        {
            try
            {
                AddinMsgData data = JsonConvert.DeserializeObject<AddinMsgData>(message);
                // A JSON body of literal null deserialises to null; malformed JSON throws instead
                // and lands in the catch below.
                if (data == null)
                {
                    Logger.Instance.Info(ClassName, "OnAddinClientMessageEvent", "Skip as can't parse message.");
                    AddinMsgServer.Instance.ReleaseClientContext(ctx);
                    return;
                }
                // Both fields are compared ignoring case, so "connect" with "CONNECT_REGISTER"
                // also counts as a register request.
                if (!string.IsNullOrEmpty(data.Msg) && !string.IsNullOrEmpty(data.Command)
                    && data.Msg.Equals("Connect", StringComparison.OrdinalIgnoreCase)
                    && data.Command.Equals("Connect_Register", StringComparison.OrdinalIgnoreCase))
                {
                    // The whole check-and-insert runs under the lock so it cannot interleave with
                    // disconnect handling or sends.
                    lock (_registeredAddins)
                    {
                        // Content is a second JSON document inside the message; if it fails to
                        // parse or lacks a name, the request gets the failure reply below.
                        AddinRegisterData regData = JsonConvert.DeserializeObject<AddinRegisterData>(data.Content);
                        string addinName = regData?.AddinName;
                        if (string.IsNullOrEmpty(addinName))
                        {
                            // Each rejection replies with the request's serialnum so the client
                            // can match the answer, and only then releases the context.
                            string rstmessage = JsonConvert.SerializeObject(new AddinRegisterResultData()
                            {
                                Result = false,
                                ErrorMsg = "No addinName found"
                            });
                            AddinMsgServer.Instance.ResponseMessage(ctx, rstmessage, serialnum);
                            AddinMsgServer.Instance.ReleaseClientContext(ctx);
                            return;
                        }
                        // Name checks come before certificate checks, so unsubscribed names are
                        // rejected without validating the client.
                        if (!_subscribedAddins.ContainsKey(addinName))
                        {
                            string rstmessage = JsonConvert.SerializeObject(new AddinRegisterResultData()
                            {
                                Result = false,
                                ErrorMsg = "Unsubscribe addin " + addinName
                            });
                            AddinMsgServer.Instance.ResponseMessage(ctx, rstmessage, serialnum);
                            AddinMsgServer.Instance.ReleaseClientContext(ctx);
                            return;
                        }
                        if (!CertificateValidator.Instance.CertificateValidate(ctx.Client))
                        {
                            string rstmessage = JsonConvert.SerializeObject(new AddinRegisterResultData()
                            {
                                Result = false,
                                ErrorMsg = "Untrusted addin " + addinName
                            });
                            AddinMsgServer.Instance.ResponseMessage(ctx, rstmessage, serialnum);
                            AddinMsgServer.Instance.ReleaseClientContext(ctx);
                            return;
                        }
                        // On re-registration under an existing name, the older context is released
                        // and replaced, so the newest connection wins; its later disconnect will
                        // not remove the new entry, because that handler compares context
                        // identity.
                        if (_registeredAddins.ContainsKey(addinName))
                        {
                            _registeredAddins[addinName].Name = addinName;
                            AddinMsgServer.Instance.ReleaseClientContext(_registeredAddins[addinName]);                            
                            _registeredAddins.Remove(addinName);

                        }
                        // Setting Name and IsRegistered lets later messages on this same context
                        // pass the name and registration checks below.
                        ctx.Name = addinName;
                        ctx.IsRegistered = true;
                        _registeredAddins.Add(addinName, ctx);

                        Logger.Instance.Info(ClassName, "OnAddinClientMessageEvent", "New Addin: " + addinName + " is Registered");
                        string replymessage = JsonConvert.SerializeObject(new AddinRegisterResultData()
                        {
                            Result = true,
                            ErrorMsg = "Addin: " + addinName + " Register succeed."
                        });
                        // The success reply goes out before ClientLogin is raised, with the
                        // context as objPara and 0 as nPara.
                        AddinMsgServer.Instance.ResponseMessage(ctx, replymessage, serialnum);
                        //Initial Addin
                        NotifyEvent?.Invoke(AddinMsgManagerNotify.ClientLogin, addinName, ctx, 0);
                    }
                }
                else if (string.IsNullOrEmpty(ctx.Name))
                {
                    // Reached by a context that sent something other than a register request
                    // before registering.
                    Logger.Instance.Info(ClassName, "OnAddinClientMessageEvent", "Skip as can't get addin name.");
                    AddinMsgServer.Instance.ReleaseClientContext(ctx);
                }
                else if (!IsAddinRegistered(ctx.Name))
                {
                    // Reached when the context still carries a name that is no longer in the
                    // dictionary, for example after a Server_Break cleared it.
                    Logger.Instance.Info(ClassName, "OnAddinClientMessageEvent", "Skip as addin not registered.");
                    AddinMsgServer.Instance.ReleaseClientContext(ctx);
                }
                else
                {
                    // The addin name comes from the registered context, not from the message body,
                    // and the handler is invoked outside the lock.
                    MessageEvent?.Invoke(ctx.Name, data, serialnum);
                }
            }
            catch(Exception e)
            {
                // Parse errors and anything thrown by MessageEvent handlers end here, and the
                // sending context is released.
                Logger.Instance.Error(ClassName, "OnAddinClientMessageEvent", "Exception: " + e.Message);
                AddinMsgServer.Instance.ReleaseClientContext(ctx);
            }
        }

        /// <summary>
        /// Handle client state change
        /// </summary>
        /// <param name="evt"></param>
        /// <param name="data"></param>
        private void OnAddinClientStateEvent(AddinMsgServerState evt, object data)
        {
            switch (evt)
            {
                case AddinMsgServerState.Server_Starting:
                    // The broadcast is queued before listeners hear ServerStart.
                    SendNotifyMessage();
                    NotifyEvent?.Invoke(AddinMsgManagerNotify.ServerStart, null, null, 0);
                    break;
                // Endding and Break share one path: ClientLogout for each registered addin while
                // the lock is held, then the dictionary is cleared and ServerStop is raised
                // outside the lock.
                case AddinMsgServerState.Server_Endding:
                case AddinMsgServerState.Server_Break:
                    lock (_registeredAddins)
                    {
                        foreach (KeyValuePair<string, AddinMsgContext> registeredAddin in _registeredAddins)
                        {
                            NotifyEvent?.Invoke(AddinMsgManagerNotify.ClientLogout, registeredAddin.Key, registeredAddin.Value, 0);
                        }
                        _registeredAddins.Clear();
                    }
                    //Uninit Addins
                    NotifyEvent?.Invoke(AddinMsgManagerNotify.ServerStop, null, null, 0);
                    break;

                // Only AddinMsgContext data is handled, and ClientLogout is raised for it even
                // when it was never registered, so the name passed may be null.
                case AddinMsgServerState.Client_DisConnect:
                    if (data is AddinMsgContext ctx)
                    {
                        lock (_registeredAddins)
                        {
                            // Only this context's own registration is removed, not a newer one
                            // under the same name.
                            if (!string.IsNullOrEmpty(ctx.Name) && _registeredAddins.TryGetValue(ctx.Name, out AddinMsgContext registered) && registered == ctx)
                            {
                                // Comparing against the stored context keeps a stale connection
                                // from removing a newer registration made under the same name.
                                _registeredAddins.Remove(ctx.Name);
                            }
                        }
                        //Uninit Addin
                        NotifyEvent?.Invoke(AddinMsgManagerNotify.ClientLogout, ctx.Name, ctx, 0);
                    }
                    break;
            }
        }

        /// <summary>
        /// Task.Run keeps the broadcast from blocking the state handler; the catch covers only
        /// starting the task, not work done inside it.
        /// </summary>
        private void SendNotifyMessage()
        {
            try
            {
                Task.Run(()=>
                {
                    // HWND_BROADCAST targets all top-level windows, and SendNotifyMessage does not
                    // wait for windows owned by other threads.
                    NativeHelper.SendNotifyMessage(NativeHelper.HWND_BROADCAST, AddinMsgServerStartMsg, 0, 0);
                });
            }
            catch(Exception e) 
            {
                Logger.Instance.Error(ClassName, "SendNotifyMessage", "Exception=" + e.Message); 
            }
        }
    }
}
