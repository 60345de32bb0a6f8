using System.Windows;

namespace Lanrora.CustomMessageBox
{
    /// <summary>
    /// Message boxes under the product's name. WPF: Windows only.
    /// </summary>
    public static class MessageBoxProvider
    {
        public static MessageBoxResult Show(string text, MessageBoxButton button, MessageBoxImage image)
        {
            return MessageBox.Show(text, BrandingHelper.BrandingHelper.BrandName, button, image);
        }
    }
}
