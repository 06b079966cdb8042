/*
 * Lets the user choose which file extensions open with this app by default. On load, each
 * extension in the full list is checked against the current default on a background thread, and
 * the list is bound to the panel. A single toggle, the suggested set or select/clear all then
 * apply their changes through DefaultAppManager on pool threads. The buttons are disabled and the
 * progress ring runs while changes apply. Because awaits use ConfigureAwait(false), UI updates
 * afterwards are routed through the Dispatcher.
 */
using HeicViewer.Models;
using HeicViewer.Utils;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace HeicViewer.Views
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Replaced as a whole once the extensions are loaded; the panel is bound to the new
        /// collection.
        /// </summary>
        public ObservableCollection<HeicViewer.Models.DefaultAppExtention> Exts = new ObservableCollection<DefaultAppExtention>();

        public SettingsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Tag 1 means every extension is checked, so the button offers Clear All; any unchecked
        /// item sets Tag 0 and Select All. SelectAllBtn_Click reads this tag.
        /// </summary>
        private void Update_UI_Status()
        {
            this.Dispatcher.Invoke(() =>
            {
                if (Exts.Count(p => p.IsChecked == false) == 0)
                {
                    SelectAllBtn.Tag = 1;
                    SelectAllBtn.Content = "Clear All";
                }
                else
                {
                    SelectAllBtn.Tag = 0;
                    SelectAllBtn.Content = "Select All";
                }
            });
        }

        /// <summary>
        /// Disables the batch buttons and spins the progress ring while default-app changes run, so
        /// two batches are not started at once.
        /// </summary>
        private void Update_Btns_Status(bool IsEnabled)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (IsEnabled)
                {
                    this.processRing.IsActive = false;
                    this.SelectEssentialsBtn.IsEnabled = true;
                    this.SelectAllBtn.IsEnabled = true;
                }
                else
                {
                    this.processRing.IsActive = true;
                    this.SelectEssentialsBtn.IsEnabled = false;
                    this.SelectAllBtn.IsEnabled = false;
                }
            });
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GAManager.SendEvent("SettingsWindow", "Show", "Count", 1, true);
            // Update_UI_Status uses the Dispatcher because this continuation may resume off the UI
            // thread.
            await GetDefaultExtentions().ConfigureAwait(false);
            Update_UI_Status();
        }

        /// <summary>
        /// Each extension's current default state is queried on a pool thread so the window stays
        /// responsive. The callback is attached so later toggles run ItmsCheckedChange. Any error
        /// leaves the panel unbound.
        /// </summary>
        private async Task GetDefaultExtentions()
        {
            await Task.Run(() =>
            {
                try
                {
                    ObservableCollection<DefaultAppExtention> items = new ObservableCollection<DefaultAppExtention>();

                    foreach (var item in FileExtensionsHelper.compressExtArray_ExtDefaultApp_All)
                    {
                        DefaultAppExtention app = new DefaultAppExtention
                        {
                            ExtName = item,
                            IsChecked = DefaultAppManager.IsDefaultAppForExt(item),
                        };
                        app.checkedChange = ItmsCheckedChange;
                        items.Add(app);
                    }

                    this.Dispatcher.Invoke(() =>
                    {
                        Exts = null;
                        Exts = items;
                        this.extsPannel.ItemsSource = Exts;
                    });
                }
                catch
                {
                }

                return;

            }).ConfigureAwait(false);
        }

        /// <summary>
        /// By the time this runs, IsChecked already holds the new value: unchecked resets the
        /// default for this one extension, checked sets it.
        /// </summary>
        private async void ItmsCheckedChange(DefaultAppExtention sender)
        {
            if (null == sender)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(sender.ExtName))
            {
                return;
            }

            try
            {
                Update_Btns_Status(false);

                string[] extNames = new string[] { sender.ExtName };

                if (!sender.IsChecked)
                {
                    GAManager.SendEvent("DefaultApp", sender.ExtName, "UnSet", 1, true);

                    await Task.Run(() =>
                                {
                                    DefaultAppManager.ResetDefaultAppForExts(extNames);
                                }).ConfigureAwait(false);
                }
                else
                {
                    GAManager.SendEvent("DefaultApp", sender.ExtName, "Set", 1, true);

                    await Task.Run(() =>
                                {
                                    DefaultAppManager.SetDefaultAppForExts(extNames);
                                }).ConfigureAwait(false);
                }

                Update_UI_Status();

                return;
            }
            catch
            {
                // The change was not applied, so the check box goes back to its earlier state.
                sender.SetCheckedInBatch(!sender.IsChecked);
                return;
            }
            finally
            {
                Update_Btns_Status(true);
            }
        }

        /// <summary>
        /// Extensions in the suggested list are checked and all others unchecked. Then one reset
        /// call and one set call run concurrently on pool threads, each covering its own part of
        /// the list.
        /// </summary>
        private async void SelectEssentialsBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GAManager.SendEvent("DefaultApp", "SelectSuggest", "Count", 1, true);

                Update_Btns_Status(false);

                var EssentialExts = FileExtensionsHelper.compressExtArray_ExtDefaultApp_Suggest.ToList();
                foreach (var item in Exts)
                {
                    if (EssentialExts.Contains(item.ExtName))
                    {
                        item.SetCheckedInBatch(true);
                    }
                    else
                    {
                        item.SetCheckedInBatch(false);
                    }
                }

                var deSelectExts = Exts.Where(c => c.IsChecked == false).Select(c => c.ExtName).ToArray();
                var selectExts = Exts.Where(p => p.IsChecked == true).Select(p => p.ExtName).ToArray();

                await Task.WhenAll(new[] {
                                            Task.Run(()=>{DefaultAppManager.ResetDefaultAppForExts(deSelectExts);}),
                                            Task.Run(()=>{DefaultAppManager.SetDefaultAppForExts(selectExts);})
                                        }).ConfigureAwait(false);

                Update_UI_Status();

                return;
            }
            catch
            {
                return;
            }
            finally
            {
                Update_Btns_Status(true);
            }
        }

        /// <summary>
        /// The Tag written by Update_UI_Status decides the direction: a null tag or anything but
        /// "1" selects all, and "1" clears all.
        /// </summary>
        private async void SelectAllBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Update_Btns_Status(false);

                Button btSelectAll = sender as Button;

                bool IsSetAllDefault = false;

                //0--Need Select All,  1--Need De-Select All
                if (btSelectAll.Tag == null || btSelectAll.Tag.ToString() != "1")
                {
                    IsSetAllDefault = true;
                }
                else
                {
                    IsSetAllDefault = false;
                }

                foreach (var item in Exts)
                {
                    item.SetCheckedInBatch(IsSetAllDefault);
                }

                if (IsSetAllDefault)
                {
                    GAManager.SendEvent("DefaultApp", "SelectAll", "Count", 1, true);
                    var selectExts = Exts.Select(p => p.ExtName).ToArray();
                    await Task.Run(() =>
                                {
                                    DefaultAppManager.SetDefaultAppForExts(selectExts);
                                }).ConfigureAwait(false);
                }
                else
                {
                    GAManager.SendEvent("DefaultApp", "ClearAll", "Count", 1, true);
                    // The unchecked set is read back after the loop, so it covers the items the
                    // loop cleared.
                    var deSelectExts = Exts.Where(c => c.IsChecked == false).Select(c => c.ExtName).ToArray();
                    await Task.Run(() =>
                                {
                                    DefaultAppManager.ResetDefaultAppForExts(deSelectExts);
                                }).ConfigureAwait(false);
                }

                Update_UI_Status();

                return;
            }
            catch
            {
                return;
            }
            finally
            {
                Update_Btns_Status(true);
            }
        }
    }
}
