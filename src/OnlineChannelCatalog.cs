using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// The online channels a setup build embeds as SyviVel.OnlineChannels.json: one update
    /// manifest and catalog a Front API, all signed with one pinned certificate.
    /// </summary>
    [DataContract]
    internal sealed class OnlineChannelCatalog
    {
        private const string ResourceName = "SyviVel.OnlineChannels.json";

        [DataMember(Name = "certificate", IsRequired = true)]
        public string Certificate { get; set; }

        [DataMember(Name = "allowHttp")]
        public bool AllowHttp { get; set; }

        [DataMember(Name = "channels", IsRequired = true)]
        public List<OnlineChannel> Channels { get; set; }

        public IReadOnlyList<string> SupportedApiVersions =>
            (Channels ?? new List<OnlineChannel>()).Select(channel => channel.ApiVersion).ToList();

        /// <summary>Null when the build embeds no online channel.</summary>
        public static OnlineChannelCatalog LoadOptional()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            {
                return stream == null
                    ? null
                    : (OnlineChannelCatalog)new DataContractJsonSerializer(typeof(OnlineChannelCatalog)).ReadObject(stream);
            }
        }

        public MaintenanceConfiguration CreateConfiguration(string apiVersion)
        {
            OnlineChannel channel = Channels?.FirstOrDefault(candidate =>
                string.Equals(candidate.ApiVersion, apiVersion?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (channel == null)
                throw new CommandLineException("No online channel is available for Front API " + apiVersion + ".");

            return new MaintenanceConfiguration
            {
                ApiVersion = channel.ApiVersion,
                UpdateManifestUrl = channel.ManifestUrl,
                UpdateCertificateBase64 = Certificate,
                AllowHttpUpdates = AllowHttp,
                PluginCatalogUrl = channel.PluginCatalogUrl
            };
        }
    }

    [DataContract]
    internal sealed class OnlineChannel
    {
        [DataMember(Name = "apiVersion", IsRequired = true)]
        public string ApiVersion { get; set; }

        [DataMember(Name = "manifestUrl", IsRequired = true)]
        public string ManifestUrl { get; set; }

        [DataMember(Name = "pluginCatalogUrl")]
        public string PluginCatalogUrl { get; set; }
    }
}
