/*
 * Defines the typed configuration section that ServiceManager reads: a service name, a default
 * server address and port, and named filters. Each filter holds a fetch mode and a list of device
 * entries. Filters are keyed by Name, and device entries by their vendor, product and serial
 * number joined with colons.
 */
using System;
using System.Configuration;

namespace EVVETIA.UsbEncoderBridge.Service.Config
{
    public class UsbBridgeServiceConfigurationSection : ConfigurationSection
    {
        /// <summary>
        /// Element name under which the section is looked up in the configuration file.
        /// </summary>
        public const string SectionName = "UsbBridgeService";

        /// <summary>
        /// Required, so loading the section fails when the attribute is absent; ServiceManager logs
        /// it when starting.
        /// </summary>
        [ConfigurationProperty("Name", IsRequired = true)]
        public string Name
        {
            get
            {
                return (string)base["Name"];
            }
            set
            {
                base["Name"] = value;
            }
        }

        /// <summary>
        /// Used for any device entry whose ServerAddress is null or empty; if both are unset, the
        /// proxy is built with a null address.
        /// </summary>
        [ConfigurationProperty("DefaultServer", IsRequired = false)]
        public string DefaultServer
        {
            get
            {
                return (string)base["DefaultServer"];
            }
            set
            {
                base["DefaultServer"] = value;
            }
        }

        /// <summary>
        /// Port 80 is used when the attribute is omitted; ServiceManager falls back to this
        /// whenever an entry's ServerPort is not positive.
        /// </summary>
        [ConfigurationProperty("DefaultPort", IsRequired = false, DefaultValue = 80)]
        public int DefaultPort
        {
            get
            {
                // With DefaultValue 80 the stored value is normally present, so the literal 80
                // only covers a null entry.
                if (base["DefaultPort"] != null)
                    return Convert.ToInt32(base["DefaultPort"]);

                return 80;
            }
            set
            {
                base["DefaultPort"] = value;
            }
        }

        /// <summary>
        /// Read from a &lt;HIDFilters&gt; element whose child items are written as &lt;Filter&gt;.
        /// </summary>
        [ConfigurationCollection(typeof(HidFiltersConfigurationCollection), AddItemName = "Filter"), 
        ConfigurationProperty("HIDFilters")]
        public HidFiltersConfigurationCollection HidFilters
        {
            get
            {
                return (HidFiltersConfigurationCollection)base["HIDFilters"];
            }

        }
    }

    public class HidFiltersConfigurationCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new HidFilterItem();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // Because filters are keyed by Name, two filters with the same name are treated as the
            // same element.
            return ((HidFilterItem)element).Name;
        }
    }

    public class HidFilterItem : ConfigurationElement
    {
        [ConfigurationProperty("Name", IsRequired = true)]
        public string Name
        {
            get
            {
                return (string)base["Name"];
            }
            set
            {
                base["Name"] = value;
            }
        }

        /// <summary>
        /// ServiceManager acts only on "ByVendorAndProduct" and "BySerialNumber", compared exactly
        /// and case-sensitively; with any other value the filter's entries match no device.
        /// </summary>
        [ConfigurationProperty("FetchMode", IsRequired = true)]
        public string FetchMode
        {
            get
            {
                return (string)base["FetchMode"];
            }
            set
            {
                base["FetchMode"] = value;
            }
        }

        /// <summary>
        /// Device entries inside a filter are written as &lt;HIDInfos&gt; child elements.
        /// </summary>
        [ConfigurationProperty("HIDInputs"),
        ConfigurationCollection(typeof(HidItemCollection), AddItemName = "HIDInfos")]
        public HidItemCollection HidInputs
        {
            get
            {
                return (HidItemCollection)base["HIDInputs"];
            }

        }
    }

    public class HidItemCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new HidInfo();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            var hidInfo = (HidInfo)element;
            // Example: VendorId 1234, ProductId 5 and no serial give "1234:5:". Entries that
            // differ only in server address or port therefore share a key.
            return String.Format("{0}:{1}:{2}", hidInfo.VendorId, hidInfo.ProductId, hidInfo.SerialNumber);
        }
    }

    /// <summary>
    /// One device entry. A numeric field returns -1 when it is omitted, and a port that is not
    /// positive means "use DefaultPort".
    /// </summary>
    public class HidInfo : ConfigurationElement
    {
        [ConfigurationProperty("VendorId", IsRequired = false, DefaultValue = -1)]
        public int VendorId
        {
            get
            {
                // The stored value is a boxed int; -1 repeats the declared default for the case
                // where the entry is null.
                if (base["VendorId"] != null)
                    return Convert.ToInt32(base["VendorId"]);

                return -1;
            }
            set
            {
                base["VendorId"] = value;
            }
        }

        [ConfigurationProperty("ProductId", IsRequired = false, DefaultValue = -1)]
        public int ProductId
        {
            get
            {
                if (base["ProductId"] != null)
                    return Convert.ToInt32(base["ProductId"]);

                return -1;
            }
            set
            {
                base["ProductId"] = value;
            }
        }

        [ConfigurationProperty("SerialNumber", IsRequired=false)]
        public string SerialNumber
        {
            get
            {
                return (string)base["SerialNumber"];
            }
            set
            {
                base["SerialNumber"] = value;
            }
        }

        [ConfigurationProperty("ServerAddress", IsRequired = false)]
        public string ServerAddress
        {
            get
            {
                return (string)base["ServerAddress"];
            }
            set
            {
                base["ServerAddress"] = value;
            }
        }

        /// <summary>
        /// Example: with DefaultPort 80, an omitted ServerPort (-1) or "0" resolves to 80, while
        /// "9100" stays 9100.
        /// </summary>
        [ConfigurationProperty("ServerPort", IsRequired = false, DefaultValue = -1)]
        public int ServerPort
        {
            get
            {
                if (base["ServerPort"] != null)
                    return Convert.ToInt32(base["ServerPort"]);

                return -1;
            }
            set
            {
                base["ServerPort"] = value;
            }
        }
    }
}
