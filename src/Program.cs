/*
 * Runs the add-in host from a console. It wires the managers' events to printed lines, starts the
 * message manager before the add-in manager, reads commands from standard input until "quit" or
 * the end of input, and finally shuts the message manager down before the add-in manager. The
 * handlers are attached before either Initial call, so an event raised during those calls is not
 * missed.
 */
using System;
using Newtonsoft.Json;

namespace Evritra.Voice.Addin
{
    /// <summary>
    /// Start: joins the add-in manager and the message manager, prints their events, then runs the
    /// typed commands, one a line: install, launch NAME [ARGUMENTS], installed NAME, theme THEME,
    /// send NAME MESSAGE, quit.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var addinManager = AddinManager.Instance;
            var msgManager = AddinMsgManager.Instance;

            // Installed add-ins may speak on the pipe once subscribed, after every install pass
            addinManager.InitialedEvent += initialed =>
            {
                msgManager.SubscribeAddins(addinManager.AllAddins);
                Console.WriteLine("Initialed " + initialed);
            };
            msgManager.NotifyEvent += (notify, addinName, objPara, nPara) => Console.WriteLine(notify + " " + addinName);
            msgManager.MessageEvent += (addinName, data, serialNum) => Console.WriteLine("Message " + addinName + " " + serialNum + " " + JsonConvert.SerializeObject(data));

            msgManager.Initial();
            // The first command-line argument, or null when there is none, is handed to the add-in
            // manager.
            addinManager.Initial(args.Length > 0 ? args[0] : null);

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Splitting into at most three parts keeps the spaces of the last part: "send Foo
                // hello world" gives "send", "Foo" and "hello world". A blank line gives one empty
                // word, which falls to the unknown-command case.
                string[] words = line.Trim().Split(new[] { ' ' }, 3);
                string name = words.Length > 1 ? words[1] : null;
                string rest = words.Length > 2 ? words[2] : null;
                // Command words match case-sensitively, so "Install" is reported as unknown.
                switch (words[0])
                {
                    case "install":
                        addinManager.InstallPreAddinsByService();
                        break;
                    case "launch":
                        Console.WriteLine(addinManager.LaunchAddin(name, rest));
                        break;
                    case "installed":
                        Console.WriteLine(addinManager.IsAddinInstalled(name));
                        break;
                    case "theme":
                        addinManager.OnThemeChanged(name);
                        Console.WriteLine("Theme " + name);
                        break;
                    case "send":
                        // The reply callback prints the add-in name captured from this command
                        // line, whenever the reply arrives.
                        Console.WriteLine(msgManager.SendMessage(rest, name, reply => Console.WriteLine("Reply " + name + " " + reply)));
                        break;
                    default:
                        Console.WriteLine("Unknown command: " + line);
                        break;
                }
            }

            msgManager.Uninitial();
            addinManager.UnInitial();
        }
    }
}
