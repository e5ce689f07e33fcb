using System;
using System.Windows;
using System.Windows.Controls;

namespace Evdefen.UI
{
    /// <summary>
    /// Шапка окна Evdefen: заголовок и подзаголовок над содержимым. Без содержимого служит
    /// строкой заголовка над остальной разметкой окна.
    /// </summary>
    public class WindowFrame : ContentControl
    {
        public static readonly DependencyProperty HeadingProperty =
            DependencyProperty.Register(nameof(Heading), typeof(string), typeof(WindowFrame));

        /// <summary>
        /// A null or empty subtitle hides its line.
        /// </summary>
        public static readonly DependencyProperty SubtitleProperty =
            DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(WindowFrame));

        /// <summary>
        /// The frame's look is the WindowFrame style of the Evdefen theme.
        /// </summary>
        public WindowFrame()
        {
            Style = (Style)new ResourceDictionary
            {
                Source = new Uri("/Evdefen.Core;component/UI/EvdefenTheme.xaml", UriKind.Relative)
            }[typeof(WindowFrame)];
        }

        public string Heading
        {
            get => (string)GetValue(HeadingProperty);
            set => SetValue(HeadingProperty, value);
        }

        public string Subtitle
        {
            get => (string)GetValue(SubtitleProperty);
            set => SetValue(SubtitleProperty, value);
        }
    }
}
