/*
 * Finds Spyder servers from their announce messages, connects a UDP client to the chosen server,
 * and lists the command-key register pages and the registers on the selected page. A double-click
 * on a register recalls it. A background worker polls each listed register's running cue every two
 * seconds and turns it into an Off, Preview or Program state. Announcements fill ServerList and
 * CurrentServer. A refresh builds or reuses the client, then loads the pages, then the registers,
 * and setting the registers wakes the worker. The client and registers fields are shared between
 * the UI thread and the worker.
 */
using Spyder.Client.Common;
using Spyder.Client.Net;
using Spyder.Client.Net.DrawingData;
using Spyder.Client.Net.Notifications;
using Spyder.Client.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SpyderPresetRecall
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {        
        /// <summary>
        /// Null until a refresh starts a client successfully. Only btnRefresh_Click replaces or
        /// clears it, and the polling worker reads it.
        /// </summary>
        private SpyderUdpClient client;
        private SpyderServerEventListener serverListener;
        /// <summary>
        /// Runs currentScriptCueWorker_DoWork each time it is signalled, either by the two-second
        /// period or by Set in updatePresets.
        /// </summary>
        private AutoResetWorker currentScriptCueWorker;
        protected int selectedPage
        {
            get
            {
                // Gives -1 when no page is selected, and updatePresets treats that as nothing to
                // show.
                return this.lbPages.SelectedItem == null ? -1 : ((RegisterPage)this.lbPages.SelectedItem).PageIndex;
            }
        }

        private ObservableCollection<string> serverList = new ObservableCollection<string>();
        public ObservableCollection<string> ServerList
        { 
            get
            {
                return this.serverList;
            }
        }

        private List<CommandKeyRegister> registers = new List<CommandKeyRegister>();
        public List<CommandKeyRegister> Registers
        {
            get
            {
                return this.registers;
            }
            set
            {
                // Compares by reference, so assigning the same list raises no notification, while
                // each new list built by updatePresets does.
                if (!object.ReferenceEquals(this.registers, value))
                {
                    this.registers = value;
                    OnPropertyChanged("Registers");
                }
            }
        }

        private string currentServer;
        /// <summary>
        /// The IP address, or IP address:Port, of the Spyder server
        /// </summary>
        public string CurrentServer
        {
            get
            {
                return this.currentServer;
            }
            set
            {
                if (this.currentServer != value)
                {
                    this.currentServer = value;
                    OnPropertyChanged("CurrentServer");
                }
            }
        }

        public MainWindow()
        {
            InitializeComponent();

            // This shared listener is also handed to every SpyderUdpClient that btnRefresh_Click
            // creates.
            this.serverListener = SpyderServerEventListener.Instance;
            this.serverListener.ServerAnnounceMessageReceived += serverListener_ServerAnnounceMessageReceived;
            
            this.currentScriptCueWorker = new AutoResetWorker();
            this.currentScriptCueWorker.PeriodicSignallingTime = TimeSpan.FromSeconds(2.0);
            // The condition lambda is true only while a client exists and is running.
            currentScriptCueWorker.Startup(currentScriptCueWorker_DoWork, null, () => this.client != null && this.client.IsRunning);
        }

        private async Task currentScriptCueWorker_DoWork(object workerState)
        {
            // The UI thread may replace or clear the client while this runs, so one client is
            // used for the whole run.
            SpyderUdpClient client = this.client;
            if (client == null) return;
            List<int> registerIDs = null;
            // The registers list is read and replaced on the UI thread, so the IDs are copied
            // there. The cue queries below then work on a fixed snapshot.
            await this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (this.registers != null)
                {
                    registerIDs = new List<int>(this.registers.Select(r => r.RegisterID));
                }
            }));

            if (registerIDs != null && registerIDs.Count > 0)
            {
                var statesByRegisterID = new Dictionary<int, State>();

                foreach (int registerId in registerIDs)
                {
                    // A negative cue means Off, zero means Preview and any positive cue means
                    // Program, so a running cue of 3 gives Program.
                    int runningCue = await client.GetRunningCommandKeyCue(registerId);
                    State state = State.Off;
                    if (runningCue < 0) state = State.Off;
                    else if (runningCue == 0) state = State.Preview;
                    else state = State.Program;

                    // A register ID that appears twice in the snapshot would make Add throw.
                    statesByRegisterID.Add(registerId, state);
                }

                // The list may have been replaced during the queries. Any register not in the
                // snapshot is set to Off until the next run.
                await this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (this.registers != null)
                    {
                        foreach (CommandKeyRegister register in this.registers)
                        {
                            if (statesByRegisterID.ContainsKey(register.RegisterID))
                            {
                                register.State = statesByRegisterID[register.RegisterID];
                            }
                            else
                            {
                                register.State = State.Off;
                            }
                        }
                    }
                }));
            }
        }

        void serverListener_ServerAnnounceMessageReceived(object sender, SpyderServerAnnounceInformation serverInfo)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Addresses are de-duplicated, so repeated announcements from one server add
                    // one entry.
                    if (!ServerList.Contains(serverInfo.Address)) ServerList.Add(serverInfo.Address);
                    // Only the first server found becomes current, and only when none has been
                    // chosen yet.
                    if (this.CurrentServer == null && this.serverList.Count > 0) this.CurrentServer = serverList[0];
                }));
        }


        private async Task updateCommandKeypages()
        {
            // Disabled for the whole fetch and re-enabled in finally, so a failed fetch still
            // leaves the button usable.
            this.btnRefresh.IsEnabled = false;

            try
            {
                // The client is assumed to be non-null here, because btnRefresh_Click calls this
                // only after creating or reusing one.
                if (!client.IsRunning)
                {
                    this.lbPages.ItemsSource = null;
                    return;
                }

                this.lbPages.ItemsSource = await this.client.GetRegisterPages(RegisterType.CommandKeys);
                if (this.lbPages.Items.Count > 0) this.lbPages.SelectedIndex = 0;

                //update the presets
                await updatePresets();
            }
            catch (Exception ex)
            {
                // On failure the page list is emptied rather than left with stale pages.
                MessageBox.Show(this, "Error getting page names:\r\n\r\n" + ex.Message, "Error Updating", MessageBoxButton.OK, MessageBoxImage.Warning);
                this.lbPages.ItemsSource = null;
            }
            finally
            {
                this.btnRefresh.IsEnabled = true;
            }
        }

        private async Task updatePresets()
        {
            try
            {
                // Setting Registers to null clears the displayed list when the client has stopped
                // or no page is selected.
                if (!client.IsRunning || this.selectedPage == -1)
                {
                    this.Registers = null;
                    return;
                }

                IEnumerable<IRegister> presets = await this.client.GetRegisters(RegisterType.CommandKeys);
                List<CommandKeyRegister> registers = null;
                if (presets != null)
                {
                    // GetRegisters returns command keys from every page, so only those whose
                    // PageIndex matches the selected page are kept.
                    registers =
                        presets
                        .Where(r => r.PageIndex == this.selectedPage)
                        .Select(r => new CommandKeyRegister(r))
                        .ToList();
                    // Set wakes the worker at once instead of waiting up to two seconds. The
                    // worker reads registers through a Dispatcher call queued on this UI thread,
                    // and that call runs only after the assignment below has finished.
                    this.currentScriptCueWorker.Set();
                }

                this.Registers = registers;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Error updating preset list: " + ex.Message, "Error Updating", MessageBoxButton.OK, MessageBoxImage.Warning);
                this.Registers = null;
            }
        }

        private async void lbPages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            await updatePresets();
        }

        private async void lbPresets_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!client.IsRunning) return;

                // The handler is attached to the template Grid, so e.Source is an element whose
                // DataContext is the clicked register. The Transparent background lets the whole
                // row width receive clicks. It fires on every mouse-down, so only the second click
                // of a double-click recalls; a single click just selects the row.
                if (e.ClickCount != 2) return;
                var element = e.Source as FrameworkElement;
                if (element == null) return;

                var preset = element.DataContext as Register;
                if (preset == null) return;

                // The recall uses the register's RegisterID.
                await this.client.RecallCommandKey(preset.RegisterID, 1);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Error recalling preset: " + ex.Message, "Error Recalling", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The old client is shut down when no server is selected or the selection differs
                // from its ServerIP. For example, a client on server A with B now selected is
                // dropped, and a new one is built for B below. The same server keeps its client
                // and just reloads the pages.
                if (this.client != null && (this.CurrentServer == null || this.client.ServerIP != this.currentServer))
                {
                    if (this.client != null)
                    {
                        this.client.Shutdown();
                        this.client = null;
                    }
                }

                if (this.currentServer != null)
                {
                    if (this.client == null)
                    {
                        this.client = new SpyderUdpClient(this.serverListener, () => new UDPSocket(), this.currentServer);
                        // A client that fails to start is shut down and discarded, so the next
                        // refresh tries again with a new one.
                        bool success = await this.client.Startup();
                        if (!success)
                        {
                            this.client.Shutdown();
                            this.client = null;
                            return;
                        }
                    }

                    // Runs for both a reused client and a new one.
                    await this.updateCommandKeypages();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Exception updating: " + ex.Message, "Error Updating", MessageBoxButton.OK, MessageBoxImage.Warning);
                // The dead client is cleared so that the next refresh builds a new one.
                if (this.client != null) this.client.Shutdown();
                this.client = null;
            }
        }

        /// <summary>
        /// Sets each register's state from drawing data instead of polling. A register matches a
        /// key frame when its LookupID equals that frame's LastScript, and the first match wins.
        /// Registers with no match become Off, and nothing changes if either argument is null.
        /// </summary>
        private void UpdateRegistersFromDrawingData(DrawingData drawingData, IList<CommandKeyRegister> registers)
        {
            if (registers == null || drawingData == null) return;

            // Key frames with LastScript -1 are ignored. A LastCue above Program's value is
            // clamped to Program, so LastCue 5 gives Program, the same as LastCue 2.
            var states = drawingData.DrawingKeyFrames.Values.Where(dkf => dkf.LastScript != -1).Select(dkf => new { ScriptID = dkf.LastScript, State = dkf.LastCue > (int)State.Program ? State.Program : (State)dkf.LastCue }).ToList();
            foreach (var register in registers)
            {
                var state = states.FirstOrDefault(s => s.ScriptID == register.LookupID);
                register.State = state == null ? State.Off : state.State;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The handler ignores its arguments. If no server has announced itself yet,
            // CurrentServer is null and the refresh does nothing.
            btnRefresh_Click(null, null);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // The setters pass their property names explicitly, so CallerMemberName supplies the
            // name only when none is given.
            if (this.PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); 
        }

        private void cbIPAddress_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A new server selection refreshes at once, which reconnects when the address differs
            // from the current client's.
            btnRefresh_Click(null, null);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Only closes the window; the client and worker are not shut down here.
            this.Close();
        }
    }
}
