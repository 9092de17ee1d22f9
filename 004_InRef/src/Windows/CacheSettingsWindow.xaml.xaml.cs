/*
 * Dialog for editing the memory and disk cache limits of a MainViewModel, bound to its own
 * properties. The constructor converts the model's byte budgets to whole megabytes and gigabytes.
 * OK writes both values back and sets DialogResult. Clear asks for confirmation and empties the
 * caches at once, separately from OK.
 */
using System.Windows;
using InRef.ViewModels;

namespace InRef.Windows
{
    public partial class CacheSettingsWindow : Window
    {
        public int MemoryMB { get; set; }
        public int DiskGB { get; set; }
        public string CacheRoot { get; set; } = "";

        private readonly MainViewModel _vm;

        public CacheSettingsWindow(MainViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            // Bytes are rounded to the nearest unit, e.g. 268,435,456 becomes 256 MB. Math.Round
            // rounds halves to even, so 1.5 GB shows as 2.
            MemoryMB = (int)System.Math.Round(vm.CacheBudgetBytes / 1024.0 / 1024.0);
            DiskGB = (int)System.Math.Round(vm.DiskCacheMaxBytes / 1024.0 / 1024.0 / 1024.0);
            CacheRoot = "Cache location: " + System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + @"\InRef\TileCache";
            // The properties are set before the DataContext so the bindings read the converted
            // values.
            DataContext = this;
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            // The values are passed on as the bindings left them, with no range check here.
            _vm.SetMemoryCacheBudgetMB(MemoryMB);
            _vm.SetDiskCacheMaxGB(DiskGB);
            DialogResult = true;
        }

        private void OnClear(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Clear ALL cached tiles and decoded images?",
                "Clear Cache", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            _vm.ClearCaches();
        }
    }
}
