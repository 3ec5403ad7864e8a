/*
 * Shows a splash window whose progress bar fills from 0 to 100 over three seconds while a text
 * block mirrors the percentage, then opens MainWindow and closes itself. The constructor starts
 * the storyboard right after InitializeComponent because the named LoadingBar and LoadingPercent
 * elements exist only after that call.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace ZenreDor
{
    public partial class LoadingWindow : Window
    {
        public LoadingWindow()
        {
            InitializeComponent();
            StartLoadingAnimation();
        }

        private void StartLoadingAnimation()
        {
            DoubleAnimation animation = new DoubleAnimation
            {
                From = 0,
                To = 100,
                Duration = TimeSpan.FromSeconds(3) // Длительность анимации (3 секунды)
            };

            // Событие, вызываемое по завершении анимации для закрытия окна и открытия MainWindow
            animation.Completed += (s, e) => OpenMainWindow();

            // Обновляем текстовый элемент для отображения текущего процента загрузки
            Storyboard storyboard = new Storyboard();
            storyboard.Children.Add(animation);
            Storyboard.SetTarget(animation, LoadingBar);
            Storyboard.SetTargetProperty(animation, new PropertyPath("Value"));

            // The sender is the storyboard's clock, whose progress runs from 0 to 1 and is
            // truncated by the int cast, so 0.375 shows as 37% and 0.999 as 99%.
            storyboard.CurrentTimeInvalidated += (s, e) =>
            {
                if (s is Clock clock)
                {
                    if (clock.CurrentProgress.HasValue)
                    {
                        var progressValue = (int)(clock.CurrentProgress.Value * 100);
                        LoadingPercent.Text = $"{progressValue}%";
                    }
                }
            };

            storyboard.Begin(this);
        }

        /// <summary>
        /// Showing the new window before closing this one keeps a window open at every moment of
        /// the handover.
        /// </summary>
        private void OpenMainWindow()
        {
            MainWindow mainWindow = new MainWindow();
            mainWindow.Show();
            this.Close(); // Закрываем LoadingWindow после открытия MainWindow
        }

        // Перетаскивание окна
        private void Rectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
