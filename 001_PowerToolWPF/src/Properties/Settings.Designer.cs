namespace PowerTool_WPF.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.14.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CalvevikFolder {
            get {
                return ((string)(this["CalvevikFolder"]));
            }
            set {
                this["CalvevikFolder"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool GhostsAutoRename {
            get {
                return ((bool)(this["GhostsAutoRename"]));
            }
            set {
                this["GhostsAutoRename"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool GhostsAutoUpload {
            get {
                return ((bool)(this["GhostsAutoUpload"]));
            }
            set {
                this["GhostsAutoUpload"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool HiScoresAutoConsolidate {
            get {
                return ((bool)(this["HiScoresAutoConsolidate"]));
            }
            set {
                this["HiScoresAutoConsolidate"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://multiplayer-hub.example")]
        public string MultiplayerHub {
            get {
                return ((string)(this["MultiplayerHub"]));
            }
            set {
                this["MultiplayerHub"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Photoshop.exe")]
        public string TextureEditorPath {
            get {
                return ((string)(this["TextureEditorPath"]));
            }
            set {
                this["TextureEditorPath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AudioEditorPath {
            get {
                return ((string)(this["AudioEditorPath"]));
            }
            set {
                this["AudioEditorPath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool HiScoresAutoUpload {
            get {
                return ((bool)(this["HiScoresAutoUpload"]));
            }
            set {
                this["HiScoresAutoUpload"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool HubEnabled {
            get {
                return ((bool)(this["HubEnabled"]));
            }
            set {
                this["HubEnabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool HandleCalvevikURLs {
            get {
                return ((bool)(this["HandleCalvevikURLs"]));
            }
            set {
                this["HandleCalvevikURLs"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("offline")]
        public string MultiplayerStatus {
            get {
                return ((string)(this["MultiplayerStatus"]));
            }
            set {
                this["MultiplayerStatus"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Hey! I\'ll be available to race later!")]
        public string MultiplayerAutoMessage {
            get {
                return ((string)(this["MultiplayerAutoMessage"]));
            }
            set {
                this["MultiplayerAutoMessage"] = value;
            }
        }
    }
}
