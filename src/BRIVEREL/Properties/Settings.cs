/*
 * Reads application-scoped configuration values through ApplicationSettingsBase, such as the
 * serial port, the TCP listener port, the network number and the logging switches. Every property
 * is get-only, and the attribute on each one supplies the value used when the configuration file
 * does not set it.
 */
namespace BRIVEREL.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// A single shared instance wrapped by ApplicationSettingsBase.Synchronized, so reads
        /// through Default from several threads all go through one synchronized wrapper.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        /// <summary>
        /// The access point the rest of the program uses; no other instance is created here.
        /// </summary>
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Application scope means this class offers no way to change the value at run time. It
        /// comes from the configuration file or falls back to Com2.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Com2")]
        public string ComPort {
            get {
                // The settings indexer returns object, so each getter casts the value to the
                // property's declared type.
                return ((string)(this["ComPort"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("99")]
        public int Net2AdressePc {
            get {
                return ((int)(this["Net2AdressePc"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5341")]
        public int TcpListenerPort {
            get {
                return ((int)(this["TcpListenerPort"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int IqsNetworkNumber {
            get {
                return ((int)(this["IqsNetworkNumber"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int IqsNumberOfMachines {
            get {
                return ((int)(this["IqsNumberOfMachines"]));
            }
        }
        
        /// <summary>
        /// The Log switches below are plain booleans read by name; two of them default to off and
        /// two to on.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogTcp {
            get {
                return ((bool)(this["LogTcp"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogScHex {
            get {
                return ((bool)(this["LogScHex"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool LogScAck {
            get {
                return ((bool)(this["LogScAck"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool LogScPrimary {
            get {
                return ((bool)(this["LogScPrimary"]));
            }
        }
        
        /// <summary>
        /// Unlike the other numeric settings, this one is read as an unsigned integer, with a
        /// default of 1.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public uint LiftAsPerTerm {
            get {
                return ((uint)(this["LiftAsPerTerm"]));
            }
        }
    }
}
