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
        ///   Ищет локализованную строку, похожую на Add jump.
        /// </summary>
        public static string CmdAddJump {
            get {
                return ResourceManager.GetString("CmdAddJump", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Add jump target.
        /// </summary>
        public static string CmdAddJumpTarget {
            get {
                return ResourceManager.GetString("CmdAddJumpTarget", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Add page.
        /// </summary>
        public static string CmdAddPage {
            get {
                return ResourceManager.GetString("CmdAddPage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Align.
        /// </summary>
        public static string CmdAlign {
            get {
                return ResourceManager.GetString("CmdAlign", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Change connector.
        /// </summary>
        public static string CmdChangeConnector {
            get {
                return ResourceManager.GetString("CmdChangeConnector", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Change fill.
        /// </summary>
        public static string CmdChangeFill {
            get {
                return ResourceManager.GetString("CmdChangeFill", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Change font.
        /// </summary>
        public static string CmdChangeFont {
            get {
                return ResourceManager.GetString("CmdChangeFont", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Change font colour.
        /// </summary>
        public static string CmdChangeFontColour {
            get {
                return ResourceManager.GetString("CmdChangeFontColour", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Change font size.
        /// </summary>
        public static string CmdChangeFontSize {
            get {
                return ResourceManager.GetString("CmdChangeFontSize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Change font style.
        /// </summary>
        public static string CmdChangeFontStyle {
            get {
                return ResourceManager.GetString("CmdChangeFontStyle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Change line.
        /// </summary>
        public static string CmdChangeLine {
            get {
                return ResourceManager.GetString("CmdChangeLine", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Change order.
        /// </summary>
        public static string CmdChangeOrder {
            get {
                return ResourceManager.GetString("CmdChangeOrder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Change pen colour.
        /// </summary>
        public static string CmdChangePenColour {
            get {
                return ResourceManager.GetString("CmdChangePenColour", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Change pen style.
        /// </summary>
        public static string CmdChangePenStyle {
            get {
                return ResourceManager.GetString("CmdChangePenStyle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Change pen thickness.
        /// </summary>
        public static string CmdChangePenThickness {
            get {
                return ResourceManager.GetString("CmdChangePenThickness", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Change text.
        /// </summary>
        public static string CmdChangeText {
            get {
                return ResourceManager.GetString("CmdChangeText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Delete page.
        /// </summary>
        public static string CmdDeletePage {
            get {
                return ResourceManager.GetString("CmdDeletePage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Delete shape.
        /// </summary>
        public static string CmdDeleteShape {
            get {
                return ResourceManager.GetString("CmdDeleteShape", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Delete shapes.
        /// </summary>
        public static string CmdDeleteShapes {
            get {
                return ResourceManager.GetString("CmdDeleteShapes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Draw connector.
        /// </summary>
        public static string CmdDrawConnector {
            get {
                return ResourceManager.GetString("CmdDrawConnector", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Draw ellipse.
        /// </summary>
        public static string CmdDrawEllipse {
            get {
                return ResourceManager.GetString("CmdDrawEllipse", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Draw line.
        /// </summary>
        public static string CmdDrawLine {
            get {
                return ResourceManager.GetString("CmdDrawLine", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Draw rectangle.
        /// </summary>
        public static string CmdDrawRectangle {
            get {
                return ResourceManager.GetString("CmdDrawRectangle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Draw text.
        /// </summary>
        public static string CmdDrawText {
            get {
                return ResourceManager.GetString("CmdDrawText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Extend line.
        /// </summary>
        public static string CmdExtendLine {
            get {
                return ResourceManager.GetString("CmdExtendLine", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Group.
        /// </summary>
        public static string CmdGroup {
            get {
                return ResourceManager.GetString("CmdGroup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Move.
        /// </summary>
        public static string CmdMove {
            get {
                return ResourceManager.GetString("CmdMove", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Page properties.
        /// </summary>
        public static string CmdPageProperties {
            get {
                return ResourceManager.GetString("CmdPageProperties", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Paste.
        /// </summary>
        public static string CmdPaste {
            get {
                return ResourceManager.GetString("CmdPaste", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Resize.
        /// </summary>
        public static string CmdResize {
            get {
                return ResourceManager.GetString("CmdResize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Rotate.
        /// </summary>
        public static string CmdRotate {
            get {
                return ResourceManager.GetString("CmdRotate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ungroup.
        /// </summary>
        public static string CmdUngroup {
            get {
                return ResourceManager.GetString("CmdUngroup", resourceCulture);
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
