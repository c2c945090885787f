namespace CALVETIX.Export.CanDB.Properties {
    /// <summary>
    ///   Eine stark typisierte Ressourcenklasse zum Suchen von lokalisierten Zeichenfolgen usw.
    /// </summary>
    // Diese Klasse wurde von der StronglyTypedResourceBuilder automatisch generiert
    // -Klasse über ein Tool wie ResGen oder Visual Studio automatisch generiert.
    // Um Änderungen hinzuzufügen oder zu entfernen, bearbeiten Sie die .ResX-Datei und führen Sie dann ResGen
    // mit der /str-Option erneut aus, oder Sie erstellen Ihr VS-Projekt neu.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("CALVETIX.Export.CanDB.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string MESSAGE_NAME_ADAPTED_TO_UNIQUE_NAME {
            get {
                return ResourceManager.GetString("MESSAGE_NAME_ADAPTED_TO_UNIQUE_NAME", resourceCulture);
            }
        }
        
        internal static string NAME_ADAPTED_TO_CANDB_CONFORM_NAME {
            get {
                return ResourceManager.GetString("NAME_ADAPTED_TO_CANDB_CONFORM_NAME", resourceCulture);
            }
        }
        
        internal static string NODE_NAME_ADAPTED_TO_UNIQUE_NAME {
            get {
                return ResourceManager.GetString("NODE_NAME_ADAPTED_TO_UNIQUE_NAME", resourceCulture);
            }
        }
        
        internal static string SIGNAL_NAME_ADAPTED_TO_UNIQUE_NAME {
            get {
                return ResourceManager.GetString("SIGNAL_NAME_ADAPTED_TO_UNIQUE_NAME", resourceCulture);
            }
        }
    }
}
