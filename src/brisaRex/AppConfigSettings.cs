/*
 * Supplies the updater's settings from two stores. AppConfigSettings reads read-only
 * application-scoped values from the executable's config file. Settings holds user-scoped values
 * that ProxySettingsProvider reads from, and writes to, an XML file under the local application
 * data folder. Settings getters for server addresses fill gaps from app config values or built-in
 * resources. Settings with no DefaultSettingValue start as null, which is why several getters test
 * for null.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace brisaRex
{
    /// <summary>
    /// Has no SettingsProvider attribute, so ApplicationSettingsBase uses its default local file
    /// provider, which reads these values from the applicationSettings section of the config file
    /// and does not write application-scoped settings back.
    /// </summary>
    public class AppConfigSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// Null when the config file holds no value; ServerUpdaterUrl treats null and empty alike
        /// and falls back to a built-in resource.
        /// </summary>
        [ApplicationScopedSetting()]
        public string AppCfgServeUpdaterUrl
        {
            get { return (string)this["AppCfgServeUpdaterUrl"]; }
        }

        /// <summary>
        /// Coalesced to an empty string so callers can compare it without a null check.
        /// </summary>
        [ApplicationScopedSetting()]
        public string IsLocalVersion
        {
            get { return ((string)this["IsLocalVersion"]) ?? ""; }
        }
    }

    /// <summary>
    /// Предоставляет доступ к строковым ресурсам и т.п. для файла конфига
    /// </summary>
    [SettingsProvider(typeof(ProxySettingsProvider))]
    public class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// The getter resolves the value in order: saved user value, then the ServerUrl key of
        /// appSettings, then a fixed address. The chosen fallback is written back through the
        /// indexer, so later reads return it directly and a later Save can persist it.
        /// </summary>
        [UserScopedSetting()]
        public string ServerUrl
        {
            get
            {
                if (this["ServerUrl"] == null)
                    this["ServerUrl"] = System.Configuration.ConfigurationManager.AppSettings["ServerUrl"];

                if (this["ServerUrl"] == null)
                    this["ServerUrl"] = "https://app.updates.example:80";

                return (string)this["ServerUrl"];
            }
            set { this["ServerUrl"] = value; }
        }

        [UserScopedSetting()]
        public string LocalUpdatePath
        {
            get
            {
                if (this["LocalUpdatePath"] == null)
                    this["LocalUpdatePath"] = System.Windows.Forms.Application.StartupPath + "\\updates\\";

                return (string)this["LocalUpdatePath"];
            }
            set { this["LocalUpdatePath"] = value; }
        }

        /// <summary>
        /// The getter takes a saved value first; without one it uses the app config URL when that
        /// is non-empty, else Builtin_ServerUrl from resources.
        /// </summary>
        [UserScopedSetting()]
        public string ServerUpdaterUrl
        {
            get 
            {
                // сохраненный в Settings или дефолтный для updater сервера
                // т.к. УЖЕ ЗАПУЩЕННЫЕ ИНСТАНСЫ ПРИЛОЖЕНИЙ ЧИТАЮТ НАСТРОЙКИ В МОМЕНТ СТАРТА!
                if ((this["ServerUpdaterUrl"] != null)) return (string)this["ServerUpdaterUrl"];

                // настройки сервера updater-а (первоначально записанные в app.config)
                // (!!! может быть NULL чистит значит каждый раз из конфига будет перезаписываться)
                if (string.IsNullOrEmpty(UpdaterConfiguration.appConfig.AppCfgServeUpdaterUrl)) return brisaRex.Properties.Resources.Builtin_ServerUrl;
                else return UpdaterConfiguration.appConfig.AppCfgServeUpdaterUrl;
            }
            // Stores only while the app config URL is empty, so when the config file supplies an
            // address assignments are dropped and the getter keeps returning an earlier saved
            // value or the config address.
            set
            {
                if (string.IsNullOrEmpty(UpdaterConfiguration.appConfig.AppCfgServeUpdaterUrl))
                    this["ServerUpdaterUrl"] = value;
            }
        }

        /// <summary>
        /// настраимоый признак - из возможных значений для ServerUpdaterUrl брать ровно то, что проставлено в app.config
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("true")]
        public bool UseAutoServerUpdaterUrl
        {
            get
            {
                return (bool)this["UseAutoServerUpdaterUrl"];
            }
            set { this["UseAutoServerUpdaterUrl"] = value; }
        }


        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public string ServerList
        {
            get
            {
                return (string)this["ServerList"];
            }
            set { this["ServerList"] = value; }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("false")]
        public bool UseProxy
        {
            get { return (bool)this["UseProxy"]; }
            set { this["UseProxy"] = value; }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public string ProxyUrl
         {
            get { return (string)this["ProxyUrl"]; }
            set { this["ProxyUrl"] = value; }
        }

        /// <summary>
        /// Has no default, so it reads as null rather than empty until a value is saved; code that
        /// parses it must handle null.
        /// </summary>
        [UserScopedSetting()]
        public string ProxyPort
        {
            get { return (string)this["ProxyPort"]; }
            set { this["ProxyPort"] = value; }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("false")]
        public bool Proxy_Expect100Continue
        {
            get { return (bool)this["Proxy_Expect100Continue"]; }
            set { this["Proxy_Expect100Continue"] = value; }
        }


        [UserScopedSetting()]
        [DefaultSettingValue("false")]
        public bool UseProxyAuth
        {
            get { return (bool)this["UseProxyAuth"]; }
            set { this["UseProxyAuth"] = value; }
        }


        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public string ProxyUser
        {
            get { return (string)this["ProxyUser"]; }
            set { this["ProxyUser"] = value; }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public string ProxyPassword
        {
            get { return (string)this["ProxyPassword"]; }
            set { this["ProxyPassword"] = value; }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("Basic")]
        public string ProxyAuthType
        {
            get { return (string)this["ProxyAuthType"]; }
            set { this["ProxyAuthType"] = value; }
        }

        /// <summary>
        /// Defaults to true, so a fresh or missing file reports that a reload is needed until false
        /// is saved.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("true")]
        public bool NeedToReloadUpdaterSettings
        {
            get { return (bool)this["NeedToReloadUpdaterSettings"]; }
            set { this["NeedToReloadUpdaterSettings"] = value; }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("false")]
        public bool IsUpdaterTestingMode
        {
            get { return (bool)this["IsUpdaterTestingMode"]; }
            set { this["IsUpdaterTestingMode"] = value; }
        }
    }

    /// <summary>
    /// Keeps the user-scoped Settings in %LocalAppData%\TORBETRA\&lt;ApplicationName&gt;\user.config, the
    /// file that uninstall deletes. Values not stored there come from DefaultSettingValue.
    /// </summary>
    public class ProxySettingsProvider : SettingsProvider
    {
        /// <summary>
        /// Fixed to the resource value; the setter ignores assignments, so the settings framework
        /// cannot redirect the storage path built in FileName.
        /// </summary>
        public override string ApplicationName
        {
            get { return brisaRex.Properties.Resources.ApplicationName; }
            set { }
        }

        public static string FileName
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TORBETRA", brisaRex.Properties.Resources.ApplicationName, "user.config");
            }
        }

        /// <summary>
        /// ProviderBase.Initialize rejects a null name, so the type name is used when none is
        /// passed.
        /// </summary>
        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name ?? GetType().Name, config);
        }

        /// <summary>
        /// A missing file gives an empty settings root, so the first read yields all defaults and
        /// the first save creates the file.
        /// </summary>
        private static XElement Load()
        {
            return File.Exists(FileName) ? XElement.Load(FileName) : new XElement("settings");
        }

        /// <summary>
        /// For each requested property, the first setting element whose name attribute matches
        /// supplies its text as the serialized value. Properties without an element stay unset, so
        /// the framework uses their default, or null where none is declared.
        /// </summary>
        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            XElement saved = Load();
            var values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in collection)
            {
                var value = new SettingsPropertyValue(property);
                XElement setting = saved.Elements("setting").FirstOrDefault(e => (string)e.Attribute("name") == property.Name);
                if (setting != null)
                    value.SerializedValue = setting.Value;
                values.Add(value);
            }
            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            // Only changed values are written; the others keep what the file holds.
            XElement saved = Load();
            foreach (SettingsPropertyValue value in collection)
            {
                if (!value.IsDirty)
                    continue;
                // Every element with this name is removed before the new one is added, so
                // duplicates in the file collapse to one entry.
                saved.Elements("setting").Where(e => (string)e.Attribute("name") == value.Name).Remove();
                // A null serialized value leaves the setting absent, so the next load returns the
                // declared default again.
                if (value.SerializedValue != null)
                    saved.Add(new XElement("setting", new XAttribute("name", value.Name), value.SerializedValue));
            }
            // Creates the folder chain on first save; it does nothing when the folder already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            saved.Save(FileName);
        }
    }
}
