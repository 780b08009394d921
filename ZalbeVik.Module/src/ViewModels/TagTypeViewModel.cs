using System;

using IxmeDex.DbAccess;

namespace ZalbeVik.Module.ViewModels
{
    /// <summary>
    /// List entry for a template tag type. Its caption is copied from the tag type's name once, at
    /// construction.
    /// </summary>
    public class TagTypeViewModel
    {
        /// <summary>
        /// Параметры типа параметра дампа.
        /// </summary>
        public readonly TemplTagType TagType;

        /// <summary>
        /// Наименование типа параметра дампа.
        /// </summary>
        public readonly string TagTypeCaption;

        /// <summary>
        /// Инициализация класса <see cref="TagTypeViewModel"/>.
        /// </summary>
        /// <param name="tagType">
        /// Параметры типа параметра дампа.
        /// </param>
        public TagTypeViewModel(TemplTagType tagType)
        {
            TagType = tagType ?? throw new ArgumentNullException(nameof(tagType));

            TagTypeCaption = TagType.Name;
        }

        /// <summary>
        /// Получить краткое текстовое представление текущего объекта.
        /// </summary>
        /// <returns>
        /// Краткое текстовое представление текущего объекта.
        /// </returns>
        public override string ToString()
        {
            return TagTypeCaption;
        }

        /// <summary>
        /// Наименование типа параметра дампа.
        /// </summary>
        public string Name
        {
            get { return ToString(); }
        }
    }

    /// <summary>
    /// Представляет узел иерархии в дереве.
    /// </summary>
    public class TagTypeNodeViewModel : Node
    {
        /// <summary>
        /// Инициализация класса <see cref="TagTypeNodeViewModel"/>.
        /// </summary>
        /// <param name="tagType">
        /// Указатель на текущий узел иерархии, представляющий тип параметра дампа.
        /// </param>
        public TagTypeNodeViewModel(TemplTagType tagType)
            : base(tagType.Name, tagType)
        {
        }

        /// <summary>
        /// Инициализация класса <see cref="TagTypeNodeViewModel"/>.
        /// </summary>
        /// <param name="nodeName">
        /// Наименование текущего узла иерархии.
        /// </param>
        public TagTypeNodeViewModel(string nodeName)
            : base(nodeName, null)
        {
        }

        /// <summary>
        /// Указатель на текущий узел иерархии, представляющий тип параметра дампа.
        /// </summary>
        public TemplTagType TagType => Source as TemplTagType;

        /// <summary>
        /// Получить краткое текстовое представление текущего объекта.
        /// </summary>
        /// <returns>
        /// Краткое текстовое представление текущего объекта.
        /// </returns>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Вызов принудительного обновления связанного дерева иерархии объектов.
        /// </summary>
        public void UpdateViewNodes()
        {
            // Raises a Nodes change notification so the bound tree is redrawn after its children
            // change.
            OnPropertyChanged(nameof(Nodes));
        }
    }
}
