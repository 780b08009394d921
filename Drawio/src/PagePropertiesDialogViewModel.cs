using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using ZalbeVik.Reactive;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using DrawioSELRIREN.Controls.Culture;

namespace Drawio
{
	/// <summary>
	///     Класс, описывающий результат выполнения диалогового окна.
	/// </summary>
	/// <remarks>Используется для передачи результата от модального диалогового окна.</remarks>
	public class PagePropertiesDialogResult
	{
		/// <summary>
		///     Имя страницы.
		/// </summary>
		public readonly string PageName;

		/// <summary>
		///     Ширина страницы (пикселей).
		/// </summary>
		public readonly int PageWidth;

		/// <summary>
		///     Высота страницы (пикселей).
		/// </summary>
		public readonly int PageHeight;

		/// <summary>
		///     Выбранный шаг сетки (пикселей).
		/// </summary>
		public readonly int SelectedGridStep;

		/// <summary>
		///     Конструктор класса, описывающий результат выполнения диалогового окна.
		/// </summary>
		/// <param name="pageName">Имя страницы.</param>
		/// <param name="pageWidth">Ширина страницы (пикселей).</param>
		/// <param name="pageHeight">Высота страницы (пикселей).</param>
		/// <param name="selectGridStep">Выбранный шаг сетки (пикселей).</param>
		public PagePropertiesDialogResult(string pageName, int pageWidth, int pageHeight, int selectGridStep)
		{
			this.PageName = pageName;
			this.PageWidth = pageWidth;
			this.PageHeight = pageHeight;
			this.SelectedGridStep = selectGridStep;
		}
	}

	/// <summary>
	///     Класс аргументов результата выполнения диалогового окна (для события изменения данных диалогового окна).
	/// </summary>
	public class PagePropertiesResultEventArgs : EventArgs
	{
		/// <summary>
		///     Результат выполнения диалогового окна.
		/// </summary>
		public readonly PagePropertiesDialogResult DialogResult;

		/// <summary>
		///     Конструктор класса, описывающий результат выполнения диалогового окна.
		/// </summary>
		/// <param name="result">Результат выполнения диалогового окна.</param>
		public PagePropertiesResultEventArgs(PagePropertiesDialogResult result) { this.DialogResult = result; }
	}

	/// <summary>
	///     View-модель диалога свойств страницы.
	/// </summary>
	public class PagePropertiesDialogViewModel : ViewModel
	{
		/// <summary>
		///     Максимальное допустимое значение размера страницы в пикселях.
		/// </summary>
		private const int MAX_PAGE_SIZE = 5000;

		/// <summary>
		///     Минимальное допустимое значение размера страницы в пикселях.
		/// </summary>
		private const int MIN_PAGE_SIZE = 100;

		/// <summary>
		/// Fixed list of grid steps offered in the dialog; the current page step is not required to
		/// be one of them.
		/// </summary>
		public ObservableCollection<int> GridSteps { get; set; }= new ObservableCollection<int>{4,6,8,10,12,14,16,18,20};

		/// <summary>
		///     Устройство для рисования графических объектов страницы.
		/// </summary>
		private readonly Render modelPageRender;

		/// <summary>
		///     Отображение области страницы.
		/// </summary>
		private readonly Rectangle orgPageRect;

		/// <summary>
		///     Отображение для изменений области страницы.
		/// </summary>
		private readonly Rectangle newPageRect;

		/// <summary>
		///     Отображение страницы.
		/// </summary>
		private readonly Canvas modelPage;

		/// <summary>
		///     Отображение области страницы.
		/// </summary>
		private readonly Canvas areaPage;

		/// <summary>
		///     Страница.
		/// </summary>
		private Page page;


		/// <summary>
		///     Признак того, что данные валидны.
		/// </summary>
		private bool hasValidated;

		/// <summary>
		///     Событие изменения данных результата выполнения диалогового окна.
		///     (вызывают процедуру закрытия основного окна).
		/// </summary>
		public event EventHandler OnCloseWindow;

		/// <summary>
		///     Команда подтверждения.
		/// </summary>
		private ReactiveCommand<Unit, Unit> okCommand;

		/// <summary>
		///     Команда отмены.
		/// </summary>
		private ReactiveCommand<Unit, Unit> cancelCommand;

		/// <summary>
		///     Выбранный шаг сетки (в пикселях).
		/// </summary>
		private int selectedGridStep;

		/// <summary>
		///     Шаг сетки страницы (в пикселях).
		/// </summary>
		private int pageGridStep;

		/// <summary>
		///     Имя страницы.
		/// </summary>
		private string pageName = string.Empty;

		/// <summary>
		///     Ошибки обработки.
		/// </summary>
		private string clipErrorMessage = string.Empty;

		/// <summary>
		///     Ширина страницы (в пикселях).
		/// </summary>
		private int pageWidth;

		/// <summary>
		///     Высота страницы (в пикселях).
		/// </summary>
		private int pageHeight;

		/// <summary>
		///     Признак ограничения по размеру объектами.
		///     Т.е. необходимо установить минимально возможный размер страницы относительно объектов.
		/// </summary>
		private bool isClip;

		/// <summary>
		///     Конструктор view-модели для диалога свойств страницы.
		/// </summary>
		/// <param name="activePage">Текущая страница, с которой определяются все свойства.</param>
		/// <param name="modelPage">Canvas отображения страницы.</param>
		/// <param name="areaPage">Canvas отображения области draw-диаграммы.</param>
		/// <param name="orgPageRect">Отображение текущей области старницы.</param>
		/// <param name="newPageRect">Отображение новой области старницы.</param>
		public PagePropertiesDialogViewModel(Page activePage, Canvas modelPage, Canvas areaPage,
			Rectangle orgPageRect, Rectangle newPageRect)
		{
			this.modelPage = modelPage;
			this.areaPage = areaPage;
			this.modelPageRender = new Render(modelPage);
			this.orgPageRect = orgPageRect;
			this.newPageRect = newPageRect;

			this.page = activePage;
			this.modelPageRender.Page = this.page;

			this.PageName = this.page.Name;
			this.pageWidth = this.page.Width;
			this.pageHeight = this.page.Height;
			this.PageGridStep = this.page.Drawing.GridStep;
			this.SelectedGridStep = this.page.Drawing.GridStep;

			// The initial size is drawn as valid without running the checks, so a page already
			// outside the limits opens without an error message.
			this.Update(this.pageWidth, this.pageHeight, true);
		}

		/// <summary>
		///     Доступность подтверждения выбора.
		/// </summary>
		private bool OkEnabled
		{
			get
			{
				// OK is enabled when the grid step changed, or when the size changed and the last
				// check passed; otherwise only a non-empty name that differs from the page's
				// current name enables it.
				if ((((this.page.Width == this.pageWidth) && (this.page.Height == this.pageHeight))
				     || !this.hasValidated)
				    && this.page.Drawing.GridStep == this.SelectedGridStep)
				{
					return !string.IsNullOrEmpty(this.PageName) && this.PageName != this.page.Name;
				}

				return true;
			}
		}

		/// <summary>
		///     Команда подтверждения.
		/// </summary>
		public ReactiveCommand<Unit, Unit> OkCommand =>
			this.okCommand ?? (this.okCommand = ReactiveCommand.Create(() =>
			{
				// ValidateSize runs first; if it fails, ValidateContain is skipped and the size
				// error message stays shown.
				if (this.ValidateSize() && this.ValidateContain())
				{
					this.OnCloseWindow?.Invoke(this,
						new PagePropertiesResultEventArgs(new PagePropertiesDialogResult(this.PageName,
							this.PageWidth, this.PageHeight, this.SelectedGridStep)));
				}

				return;
			},
			new PropertyBool(this, (_) => this.OkEnabled).WhenAnyValue(x => x.IsTrue)));

		/// <summary>
		///     Команда отмены.
		/// </summary>
		public ReactiveCommand<Unit, Unit> CancelCommand => this.cancelCommand ?? (this.cancelCommand =
			ReactiveCommand.Create(() => { this.OnCloseWindow?.Invoke(this, new EventArgs()); }));

		/// <summary>
		///     Ошибки обработки.
		/// </summary>
		public string ClipErrorMessage
		{
			get => this.clipErrorMessage;
			set
			{
				this.clipErrorMessage = value;
				this.OnPropertyChanged(nameof(this.ClipErrorMessage));
			}
		}

		/// <summary>
		///     Заголовок окна свойств страницы.
		///     Неизменяемое свойство.
		/// </summary>
		public string Title => Strings.PagePropertiesWindowTitle;

		/// <summary>
		///     Выбранный шаг сетки (в пикселях).
		/// </summary>
		public int SelectedGridStep
		{
			get => this.selectedGridStep;
			set
			{
				this.selectedGridStep = value;
				this.OnPropertyChanged(nameof(this.SelectedGridStep));
			}
		}

		/// <summary>
		///     Шаг сетки страницы (в пикселях).
		/// </summary>
		public int PageGridStep
		{
			get => this.pageGridStep;
			set
			{
				this.pageGridStep = value;
				this.OnPropertyChanged(nameof(this.PageGridStep));
			}
		}

		/// <summary>
	    ///     Имя страницы.
		/// </summary>
		public string PageName
		{
			get => this.pageName;
			set
			{
				this.pageName = value;
				this.OnPropertyChanged(nameof(this.PageName));
			}
		}

		/// <summary>
		///     Ширина страницы (в пикселях).
		/// </summary>
		public int PageWidth
		{
			get => this.pageWidth;
			set
			{
				this.pageWidth = value;
				this.OnPropertyChanged(nameof(this.PageWidth));
				// The new value is stored before validation because both checks read the fields;
				// an invalid size is kept, and only the preview outline turns red.
				this.Update(value, this.pageHeight, this.ValidateSize() && this.ValidateContain());
			}
		}

		/// <summary>
		///     Высота страницы (в пикселях).
		/// </summary>
		public int PageHeight
		{
			get => this.pageHeight;
			set
			{
				this.pageHeight = value;
				this.OnPropertyChanged(nameof(this.PageHeight));
				this.Update(this.pageWidth, value, this.ValidateSize() && this.ValidateContain());
			}
		}

		/// <summary>
		///     Признак ограничения по размеру объектами.
		///     Т.е. необходимо установить минимально возможный размер страницы относительно объектов.
		/// </summary>
		public bool IsClip
		{
			get => this.isClip;
			set
			{
				this.isClip = value;
				this.OnPropertyChanged(nameof(this.IsClip));
				// The bound from GetMinimizeBound is truncated to int and one grid step is added
				// to each side as a margin; e.g. a bound of 812.7x403.2 with step 10 gives
				// 822x413. Each setter re-validates, so the result can still fall outside the
				// 100..5000 range.
				if (this.isClip && this.page != null)
				{
					Rect rect = this.page.GetMinimizeBound();
					this.PageWidth = (int) rect.Width + this.page.Drawing.GridStep;
					this.PageHeight = (int) rect.Height + this.page.Drawing.GridStep;
				}
			}
		}

		/// <summary>
		///     Проверка корректности размера страницы.
		/// </summary>
		/// <returns>
		///     Истина - при корректном размере;
		///     Ложь - в противном случае.
		/// </returns>
		private bool ValidateSize()
		{
			// Height is checked before width and only the first failure is reported, so one
			// message is shown at a time.
			bool result = true;
			if (this.pageHeight < MIN_PAGE_SIZE)
			{
				this.ClipErrorMessage = string.Format(Strings.PageHeightLessMessage, MIN_PAGE_SIZE);
				result = false;
			}
			else if (this.pageHeight > MAX_PAGE_SIZE)
			{
				this.ClipErrorMessage = string.Format(Strings.PageHeightMoreMessage, MAX_PAGE_SIZE);
				result = false;
			}
			else if (this.pageWidth < MIN_PAGE_SIZE)
			{
				this.ClipErrorMessage = string.Format(Strings.PageWidthLessMessage, MIN_PAGE_SIZE);
				result = false;
			}
			else if (this.pageWidth > MAX_PAGE_SIZE)
			{
				this.ClipErrorMessage = string.Format(Strings.PageWidthMoreMessage, MAX_PAGE_SIZE);
				result = false;
			}

			// hasValidated is written by both checks, so it always reflects whichever check ran
			// last, and OkEnabled reads it.
			this.hasValidated = result;
			return result;
		}

		/// <summary>
		///     Проверка корректности размера страницы относительно объектов.
		/// </summary>
		/// <returns>
		///     Истина - при корректном размере;
		///     Ложь - в противном случае.
		/// </returns>
		private bool ValidateContain()
		{
			if (this.page == null)
			{
				return false;
			}

			bool result = this.page.CheckSize(this.pageWidth, this.pageHeight);
			// On success this clears any message, including an earlier size message; it relies on
			// ValidateSize having passed just before.
			this.ClipErrorMessage = result ? string.Empty : Strings.ExistsGraphicsObjectsMessage;
			this.hasValidated = result;
			return result;
		}

		/// <summary>
		///     Обновление View.
		/// </summary>
		/// <param name="pageWidth">Ширина страницы</param>
		/// <param name="pageHeight">Высота страницы</param>
		/// <param name="valid">Валидность обработки.</param>
		private void Update(int pageWidth, int pageHeight, bool valid)
		{
			if (this.page == null)
			{
				return;
			}

			// Green marks a size that passed both checks and red marks a rejected one; the red
			// outline stays until a later change passes.
			this.newPageRect.Stroke = valid
				? new SolidColorBrush(Colors.Green, 1)
				: new SolidColorBrush(Colors.Red, 1);

			double maxPageWidth = pageWidth > this.page.Width ? pageWidth : this.page.Width;
			double maxPageHeight = pageHeight > this.page.Height ? pageHeight : this.page.Height;
			// The scale fits the larger of the old and new pages into the shorter side of the
			// preview area, so both rectangles stay visible; e.g. an area of 200x150 with pages
			// 1000x600 and 1500x600 gives k = 150 / 1500 = 0.1.
			double k = Math.Min(this.areaPage.Width, this.areaPage.Height) / Math.Max(maxPageWidth, maxPageHeight);

			this.orgPageRect.Width = k * this.page.Width;
			this.orgPageRect.Height = k * this.page.Height;

			this.newPageRect.Width = k * pageWidth;
			this.newPageRect.Height = k * pageHeight;

			// The model canvas is scaled by the same k from its top-left corner, so drawn objects
			// line up with the two page rectangles, which also start at the origin.
			this.modelPage.RenderTransformOrigin =
				new RelativePoint(0, 0, RelativeUnit.Relative);
			this.modelPage.RenderTransform =
				new ScaleTransform(k, k);
		}

	}
}
