/*
 * Maps an add-in's AddinManifest.xml onto objects with XmlSerializer. A missing or malformed file
 * is logged and turned into null, so callers only need a null check.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Evritra.Voice.Common;

namespace Evritra.Voice.Utilities.Addin
{
    /// <summary>
    /// An add-in's AddinManifest.xml: its name, version, whether it speaks on the message pipe,
    /// its applications and the host events it subscribes to.
    /// </summary>
    [XmlRoot("AddinManifest")]
    public class AddinManifest
    {
        private static readonly string ClassName = "AddinManifest";
        /// <summary>
        /// Built once for the type and shared by every load.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(AddinManifest));

        public string Name { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// Kept as the element's text, not parsed to a bool.
        /// </summary>
        public string SupportPipe { get; set; }

        /// <summary>
        /// Read from an Applications element holding Application items with Name and IsElevated
        /// attributes; the array stays null when the element is absent.
        /// </summary>
        [XmlArrayItem("Application")]
        public AddinApplication[] Applications { get; set; }

        [XmlArrayItem("EventSubscription")]
        public EventSubscription[] EventSubscriptions { get; set; }

        /// <summary>
        /// Reads a manifest file; null when it is missing or unreadable.
        /// </summary>
        public static AddinManifest LoadFromAddinManifest(string manifestFile)
        {
            if (!File.Exists(manifestFile))
            {
                Logger.Instance.Info(ClassName, nameof(LoadFromAddinManifest), "Failed, " + manifestFile + " not exist");
                return null;
            }

            try
            {
                using (var stream = File.OpenRead(manifestFile))
                {
                    // Malformed XML, such as an unclosed "<AddinManifest>", makes Deserialize
                    // throw, and the catch below turns that into null.
                    return (AddinManifest)Serializer.Deserialize(stream);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn(ClassName, nameof(LoadFromAddinManifest), "Failed to read " + manifestFile + ". exception=" + e.Message);
                return null;
            }
        }
    }

    public class AddinApplication
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public bool IsElevated { get; set; }
    }

    public class EventSubscription
    {
        /// <summary>
        /// Read from the Key attribute of each EventSubscription item.
        /// </summary>
        [XmlAttribute]
        public string Key { get; set; }
    }
}
