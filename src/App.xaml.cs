/*
 * WPF application class; its constructor adds nothing to base Application startup.
 */
using System.Windows;

namespace SpyderPresetRecall
{
    public partial class App : Application
    {
        public App()
        {
        }
    }
}
