using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ZalbeVik.Reactive;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;

namespace Drawio
{
	/// <summary>
	///     Окно диалога свойств страницы.
	/// </summary>
	public class PagePropertiesDialog : Window
	{
		/// <summary>
		///     Инициализация диалогового окна.
		/// </summary>
		public PagePropertiesDialog()
		{
			this.InitializeComponent();
		}

		/// <summary>
		///     Инициализация диалогового окна для активной страницы графического файла.
		/// </summary>
		/// <param name="activePage">Активная страница графического файла (DrawioFile)</param>
		public PagePropertiesDialog(Page activePage)
		{
			// При отсутствии страницы генерирует исключение.
			if (activePage == null)
			{
				throw new ArgumentNullException(nameof(activePage));
			}

			InitializeComponent();
			// The named controls come from the loaded XAML, so InitializeComponent must run before
			// any lookup; a missing control stops construction here instead of failing later
			// inside the view-model.
			Canvas canvasShapes = this.FindControl<Canvas>("cnvShapes");
			if (canvasShapes == null)
			{
				throw new ArgumentNullException("cnvShapes");
			}

			Canvas canvas = this.FindControl<Canvas>("canvas");
			if (canvas == null)
			{
				throw new ArgumentNullException(nameof(canvas));
			}

			Rectangle orgPage = this.FindControl<Rectangle>("orgPage");
			if (orgPage == null)
			{
				throw new ArgumentNullException(nameof(orgPage));
			}

			Rectangle newPage = this.FindControl<Rectangle>("newPage");
			if (newPage == null)
			{
				throw new ArgumentNullException(nameof(newPage));
			}

			PagePropertiesDialogViewModel _dataContext =
				new PagePropertiesDialogViewModel(activePage, canvasShapes, canvas, orgPage, newPage);

			// The view-model raises this event for both OK and Cancel; without this subscription
			// neither button would close the window.
			_dataContext.OnCloseWindow += this.OnCloseWindow;

			this.DataContext = _dataContext;
		}

		private void InitializeComponent() { AvaloniaXamlLoader.Load(this); }

		/// <summary>
		///     Обработчик события закрытия данного основного окна.
		///     После срабатывания события закрывает дочернее диалоговое окно.
		/// </summary>
		/// <param name="sender">Объект, инициирующий событие</param>
		/// <param name="e">Аргументы события</param>
		public void OnCloseWindow(object sender, EventArgs e)
		{
			// Only OK sends PagePropertiesResultEventArgs, so the caller gets a
			// PagePropertiesDialogResult on confirm and no result on cancel.
			if (e is PagePropertiesResultEventArgs a)
			{
				this.Close(a.DialogResult);
			}
			else
			{
				this.Close();
			}
		}
	}
}
