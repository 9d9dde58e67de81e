namespace PHP.Project {
    /// <summary>
    ///   Mì3F9 tødy pro vyhledávání zlokalizovaných øetìzcù apod.
    /// </summary>
    // Tato tøída byla automaticky generována nástrojem StronglyTypedResourceBuilder
    // tøídy pomocí programu ResGen nebo správy projektù ve Visual Studiu.
    // Chcete-li pøidat i ji odeb7n, upravte soubor .ResX a spus7te program ResGen
    // s novy88m pøepínaøem /str nebo znovu vytvoøte svùj projekt ve VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class NewProjectDialogWindowResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal NewProjectDialogWindowResources() {
        }
        
        /// <summary>
        ///   Vrací ukládanou instanci ResourceManager použitou touto tøídou.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("PHP.Project.GUI.NewProjectWizard.NewProjectDialogWindowResources", typeof(NewProjectDialogWindowResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Pøepíše vlastnost CurrentUICulture aktuálního vlákna pro všechna
        ///   pøipojení ResourceManager, která používají tuto tøídu.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Vyhledá zlokalizovaný øetìzec, který je podobný Cancel.
        /// </summary>
        public static string CancelButtonLabel {
            get {
                return ResourceManager.GetString("CancelButtonLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhledá zlokalizovaný øetìzec, který je podobný Use Project System (repository changes for existing sources, single project group for multi-platform compatibility(recommended)).
        /// </summary>
        public static string CreateCPSText {
            get {
                return ResourceManager.GetString("CreateCPSText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhledá zlokalizovaný øetìzec, který je podobný Enable publishing via Microsoft Web Deploy (requires IIS 7/7.5 with Management Service or IIS Express 7/7.5).
        /// </summary>
        public static string EnableMicrosoftPublishText {
            get {
                return ResourceManager.GetString("EnableMicrosoftPublishText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhledá zlokalizovaný øetìzec, který je podobný More Info.
        /// </summary>
        public static string LearnMoreHyperLinkText {
            get {
                return ResourceManager.GetString("LearnMoreHyperLinkText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhledá zlokalizovaný øetìzec, který je podobný New PHP Project.
        /// </summary>
        public static string NewProjectWizardTitle {
            get {
                return ResourceManager.GetString("NewProjectWizardTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Vyhledá zlokalizovaný øetìzec, který je podobný OK.
        /// </summary>
        public static string OKButtonLabel {
            get {
                return ResourceManager.GetString("OKButtonLabel", resourceCulture);
            }
        }
    }
}
