namespace DrawioSELRIREN.Controls.Culture {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и пр.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DrawioSELRIREN.Controls.Culture.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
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
        ///   Ищет локализованную строку, похожую на Apply.
        /// </summary>
        public static string BtnCaptionApply {
            get {
                return ResourceManager.GetString("BtnCaptionApply", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Cancel.
        /// </summary>
        public static string BtnCaptionCancel {
            get {
                return ResourceManager.GetString("BtnCaptionCancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Save.
        /// </summary>
        public static string BtnCaptionSave {
            get {
                return ResourceManager.GetString("BtnCaptionSave", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Color:.
        /// </summary>
        public static string ColorsText {
            get {
                return ResourceManager.GetString("ColorsText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Dash:.
        /// </summary>
        public static string DashText {
            get {
                return ResourceManager.GetString("DashText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Graph objects exists.
        /// </summary>
        public static string ExistsGraphicsObjectsMessage {
            get {
                return ResourceManager.GetString("ExistsGraphicsObjectsMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на File exists.
        /// </summary>
        public static string FileExists {
            get {
                return ResourceManager.GetString("FileExists", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на More Colors.
        /// </summary>
        public static string MoreColorsText {
            get {
                return ResourceManager.GetString("MoreColorsText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Grid size:.
        /// </summary>
        public static string PageGridStep {
            get {
                return ResourceManager.GetString("PageGridStep", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Height:.
        /// </summary>
        public static string PageHeight {
            get {
                return ResourceManager.GetString("PageHeight", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Page height must be greater than %1.
        /// </summary>
        public static string PageHeightLessMessage {
            get {
                return ResourceManager.GetString("PageHeightLessMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Page height must be less than %1.
        /// </summary>
        public static string PageHeightMoreMessage {
            get {
                return ResourceManager.GetString("PageHeightMoreMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Page name:.
        /// </summary>
        public static string PageName {
            get {
                return ResourceManager.GetString("PageName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на В соответствии с размером бумаги.
        /// </summary>
        public static string PagePickSize {
            get {
                return ResourceManager.GetString("PagePickSize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Page property.
        /// </summary>
        public static string PagePropertiesWindowTitle {
            get {
                return ResourceManager.GetString("PagePropertiesWindowTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Width:.
        /// </summary>
        public static string PageWidth {
            get {
                return ResourceManager.GetString("PageWidth", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Page width must be greater than %1.
        /// </summary>
        public static string PageWidthLessMessage {
            get {
                return ResourceManager.GetString("PageWidthLessMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Page width must be less than %1.
        /// </summary>
        public static string PageWidthMoreMessage {
            get {
                return ResourceManager.GetString("PageWidthMoreMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на By name:.
        /// </summary>
        public static string PrintDialogName {
            get {
                return ResourceManager.GetString("PrintDialogName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Suggested folder:.
        /// </summary>
        public static string PrintDialogPath {
            get {
                return ResourceManager.GetString("PrintDialogPath", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Print.
        /// </summary>
        public static string PrintWindowTitle {
            get {
                return ResourceManager.GetString("PrintWindowTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Save page image.
        /// </summary>
        public static string SavePageImageTitle {
            get {
                return ResourceManager.GetString("SavePageImageTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Thickness:.
        /// </summary>
        public static string ThicknessText {
            get {
                return ResourceManager.GetString("ThicknessText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Transparency:.
        /// </summary>
        public static string TransparencyText {
            get {
                return ResourceManager.GetString("TransparencyText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Transparent.
        /// </summary>
        public static string TransparentText {
            get {
                return ResourceManager.GetString("TransparentText", resourceCulture);
            }
        }
    }
}
