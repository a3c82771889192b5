namespace EvreRel.Properties {
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("EvreRel.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static System.Drawing.Bitmap settings {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("settings", resourceCulture)));
            }
        }
        
        internal static System.Drawing.Bitmap settings_arrow {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("settings_arrow", resourceCulture)));
            }
        }
        
        internal static System.Drawing.Bitmap settings_exclamation {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("settings_exclamation", resourceCulture)));
            }
        }
    }
}
