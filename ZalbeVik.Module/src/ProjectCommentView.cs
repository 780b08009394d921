namespace ZalbeVik.Module
{
    using ZalbeVik.Module.ViewModels;

    /// <summary>
    /// 工程文档评论
    /// </summary>
    public class ProjectCommentView : IProjectCommentView
    {
        /// <summary>
        /// 模组
        /// </summary>
        private Module module;

        /// <summary>
        /// 构造工程文档评论
        /// </summary>
        /// <param name="mainModule">模组</param>
        public ProjectCommentView(Module mainModule)
        {
            // Every property reads through the module on each access, so the values are always the
            // current document's.
            this.module = mainModule;
        }

        /// <summary>
        /// 获取作者
        /// </summary>
        public string Author => this.module.Document.Author;

        /// <summary>
        /// 获取备注
        /// </summary>
        public string Comment => this.module.Document.Comment;

        /// <summary>
        /// 更新文档评论表
        /// </summary>
        /// <param name="author">作者</param>
        /// <param name="comment">备注</param>
        public void Update(string author, string comment)
        {
            // The change goes through the editor, not straight into the document.
            this.module.Editor.SetDocumentComment(author, comment);
        }
    }
}
