using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using DevComponents.DotNetBar;

namespace CON_Manager.Properties
{
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "9.0.0.0")]
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)SettingsBase.Synchronized(new Settings());

        public Settings()
        {
        }

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("RoyalBlue")]
        public Color black
        {
            get
            {
                return (Color)this["black"];
            }
        }

        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("Office2007Blue")]
        public eStyle vistablack
        {
            get
            {
                return (eStyle)this["vistablack"];
            }
        }

        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("105, 105, 134")]
        public Color grayblue
        {
            get
            {
                return (Color)this["grayblue"];
            }
        }

        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("Office2007VistaGlass")]
        public eStyle vistaglass
        {
            get
            {
                return (eStyle)this["vistaglass"];
            }
        }
    }
}
