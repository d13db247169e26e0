using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
// added to support dropping file path into text boxes
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.IO.Ports;
using System.Runtime.InteropServices;
// used for calculating sha2-256 hash
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;    

namespace NOVA
{
    // programmatically add commonly used folder picker 
    using Microsoft.Win32;
    using Forms = System.Windows.Forms;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // define needed global variables
        sql gamedb;
        configuration app_config;
        string appdir;
        CancellationTokenSource _cts;
        Task tap_streamer;
        public System.ComponentModel.BackgroundWorker export_worker;   // see https://msdn.microsoft.com/en-us/library/hh682920.aspx

        public MainWindow()
        {
            InitializeComponent();

            // obtain path from running executable
            appdir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\";

            // read configuration data and return if there was an error
            app_config = new configuration();
            // If reading the configuration fails, the constructor returns here. The configuration
            // tab and the game list are then left empty.
            if (app_config.read_config(appdir) == false) {
                return;
            }

            // fill in paramater text boxes with current paramaters
            set_params();
                
            // initiate frontend
            initiate_frontend();

            // show version of nova firmware
            nova_status.Content = app_config.nova_versionstring;
        }

        // Loads all content on frontend
        // Connects to au sqlite3 game database, opens and adds needed lists 
        private void initiate_frontend() {

            // ensure that valid sqlite db path exists!
            if (!File.Exists(app_config.sqlite_db)) {
                MessageBox.Show("Game database cannot be found.", "Error!", MessageBoxButton.OK);
            }
            else {
                // The database is opened only once. Later calls from saving the configuration do
                // not reload the lists, even if the path has changed.
                if (gamedb == null) {
                    gamedb = new sql(app_config.sqlite_db);
                    gamedb.create_list(game_listbox); // populate the game list on the mainform
                    gamedb.create_publisherlist(publisher_combobox); // populate the publisher list
                }
            }
            cassette_image.Source = null;
            front_image.Source = null;
            button_inlay.IsEnabled = false;
            button_inlay_back.IsEnabled = false;
        }

        // set parameters on configuration tab
        private void set_params() {

             // set database path and rootdir path
            configtextbox_database.Text = app_config.sqlite_db;
            configtextbox_basedir.Text = app_config.dir_base;
            configtextbox_emulator.Text = app_config.emulator;

            if (app_config.image_viewer != "default") {
                configtextbox_image_viewer.Text = app_config.image_viewer;
                checkbox_defaultimage_viewer.IsChecked = false;
        }
            else {
                configtextbox_image_viewer.Text = null;
                checkbox_defaultimage_viewer.IsChecked = true;
            }

            if (app_config.pdf_reader != "default") {
                configtextbox_pdf_reader.Text = app_config.pdf_reader;
                checkbox_defaultpdf_reader.IsChecked = false;
            }
            else {
                configtextbox_pdf_reader.Text = null;
                checkbox_defaultpdf_reader.IsChecked = true;
            }

            if (app_config.zip_archiver != "default") {
                configtextbox_zip_archiver.Text = app_config.zip_archiver;
                checkbox_defaultzip_archiver.IsChecked = false;
            }
            else {
                configtextbox_zip_archiver.Text = null;
                checkbox_defaultzip_archiver.IsChecked = true;
            }

            // export dir
            configtextbox_exportdir.Text = app_config.export_dir;

            // toggle switch for autoloading inlay
            if (app_config.autoload_inlay == 0) {
                checkbox_autoload.IsChecked = false;
            }
            else {
                checkbox_autoload.IsChecked = true;
            }

            // toggle switch for nova
            if (app_config.use_nova == 0) {
                checkbox_nova.IsChecked = false;

                // hide nova controls
                button_nova_play.Visibility = Visibility.Hidden;
                button_nova_stop.Visibility = Visibility.Hidden;
                nova_status.Visibility = Visibility.Hidden;
                nova_label.Visibility = Visibility.Hidden;
                nova_auto_play.Visibility = Visibility.Hidden;
                nova_no_leds.Visibility = Visibility.Hidden;

            }
            else {
                
                checkbox_nova.IsChecked = true;

                // unhide nova controls
                button_nova_play.Visibility = Visibility.Visible;
                button_nova_stop.Visibility = Visibility.Visible;
                nova_status.Visibility = Visibility.Visible;
                nova_label.Visibility = Visibility.Visible;
                nova_auto_play.Visibility = Visibility.Visible;
                nova_no_leds.Visibility = Visibility.Visible;
            }
        }

        // update active config with data enetered on configuration tab
        private void update_config() {

            app_config.sqlite_db = configtextbox_database.Text;
            app_config.dir_base = configtextbox_basedir.Text;
            app_config.emulator = configtextbox_emulator.Text;
            app_config.image_viewer = configtextbox_image_viewer.Text;
            app_config.pdf_reader = configtextbox_pdf_reader.Text;
            app_config.zip_archiver = configtextbox_zip_archiver.Text;
            app_config.export_dir = configtextbox_exportdir.Text;

            if (checkbox_autoload.IsChecked == true) {
                app_config.autoload_inlay = 1;
            }
            else {
                app_config.autoload_inlay = 0;
            }

            if (checkbox_nova.IsChecked == true) {
                app_config.use_nova = 1;
            }
            else {
                app_config.use_nova = 0;
            }

            // set null status on paths that doesn't exist
            if (!File.Exists(app_config.sqlite_db)) {
                app_config.sqlite_db = null;
            }

            // Directory.Exists returns false for null or empty text, so an empty box also becomes
            // null.
            if (!Directory.Exists(app_config.dir_base)) {
                app_config.dir_base = null;
            }

            if (!Directory.Exists(app_config.export_dir)) {
                app_config.export_dir = null;
            }

            if (!File.Exists(app_config.emulator)) {
                app_config.emulator = null;
            }

            if (!File.Exists(app_config.image_viewer)) {
                app_config.image_viewer = "default";
            }

            if (!File.Exists(app_config.pdf_reader)) {
                app_config.pdf_reader = "default";
            }

            if (!File.Exists(app_config.zip_archiver)) {
                app_config.zip_archiver = "default";
            }
        }


        // corrects a stringarticle
        // Elite Systems Ltd: Bomb Jack, the => The Bomb Jack
        private string adjust_stringarticle(string stringtofix) {
            int y = 0;  // search should always start from string index 0

            // first remove article at end of string
            if (stringtofix.EndsWith(", the", StringComparison.InvariantCultureIgnoreCase)) {
                // EndsWith has already confirmed the suffix, so this index is always the start of
                // that suffix and the check against y >= 0 always passes.
                y = stringtofix.LastIndexOf(", the", stringtofix.Length - 1, StringComparison.InvariantCultureIgnoreCase);
                if (y >= 0) {
                    stringtofix = stringtofix.Remove(y);
                    stringtofix = "The " + stringtofix;
                }
            }

            if (stringtofix.EndsWith(", a", StringComparison.InvariantCultureIgnoreCase)) {
                y = stringtofix.LastIndexOf(", a", stringtofix.Length - 1, StringComparison.InvariantCultureIgnoreCase);
                if (y >= 0) {
                    stringtofix = stringtofix.Remove(y);
                    stringtofix = "A " + stringtofix;
                }
            }

            if (stringtofix.EndsWith(", das", StringComparison.InvariantCultureIgnoreCase)) {
                y = stringtofix.LastIndexOf(", das", stringtofix.Length - 1, StringComparison.InvariantCultureIgnoreCase);
                if (y >= 0) {
                    stringtofix = stringtofix.Remove(y);
                    stringtofix = "Das " + stringtofix;
                }
            }

            return stringtofix;
        }


        // load inlay and instructions with userprovided default app
        private void load_external(string basefilename, string default_app) {

            // string needed for constructing full path
            string gamedir = null;
            string rootdir = app_config.dir_base;
            string filepath = null;

            // obtain gamedir
            if (game_listbox.SelectedIndex != -1) {
                gamedir = ((gameentry)game_listbox.SelectedItem).game_path;
            }

            // ensure that the some type of backside item exists before creating path
            if (File.Exists(rootdir + gamedir + @"\Extras\" + basefilename + ".jpg")) {
                filepath = @"\Extras\" + basefilename + ".jpg";
            }
            else if (File.Exists(rootdir + gamedir + @"\Extras\" + basefilename + ".png")) {
                filepath = @"\Extras\" + basefilename + ".png";
            }
            else if (File.Exists(rootdir + gamedir + @"\Extras\" + basefilename + ".pdf")) {
                filepath = @"\Extras\" + basefilename + ".pdf";
            }
            else if (File.Exists(rootdir + gamedir + @"\Extras\Extras.zip")) {
                filepath = @"\Extras\Extras.zip";
            }
            else { return; }    // abort function if nothing is found

            // try and open the file with no mandatory admin privileges
            try {
                // for inlay and instructions, open with the default apps
                if (default_app == "default") {
                    // The path is quoted because game folders may contain spaces.
                    System.Diagnostics.Process.Start("\"" + rootdir + gamedir + filepath + "\"");
                }
                else {
                    System.Diagnostics.Process.Start(default_app, "\"" + rootdir + gamedir + filepath + "\"");
                }
            }
            catch {
                MessageBox.Show("Failed to open file. Did you specify incorrect path to the viewer?", "Error!", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// This sizes inlay_image from the chosen scale mode. The Image uses Stretch="Fill", so the
        /// width and height set here decide the aspect shown.
        /// </summary>
        private void adjust_inlaysize(BitmapImage inlay_bitmap) {

            // calculate width to height ratio of inlay
            double real_width = inlay_bitmap.PixelWidth;
            double real_height = inlay_bitmap.PixelHeight;
            double realratio = real_width / real_height;

            // toggle scale
            if (inlay_size_Combobox.SelectedIndex != -1) {
                ComboBoxItem scalemode = (ComboBoxItem)inlay_size_Combobox.SelectedItem;

                // fit device screen - it might be picking up device dpi, which will make it too big
                if (scalemode.Name == "inlay_fitscreen") {
                    // These fixed numbers are device-independent units, not the pixel size of the
                    // image.
                    inlay_image.Height = 630;
                    inlay_image.Width = 1360;
                }

                // fit height
                if (scalemode.Name == "inlay_fitvert") {
                    inlay_image.Height = 630;
                    // Fit height keeps the aspect ratio. For example, a 2000x1000 scan has a ratio
                    // of 2.0 and becomes 1260 wide at 630 high.
                    inlay_image.Width = (realratio * 630);
                }

                // fit width
                if (scalemode.Name == "inlay_fithor") {
                    inlay_image.Height = (1360 / realratio);
                    inlay_image.Width = 1360;
                }

                // show as is
                if (scalemode.Name == "inlay_fitfull") {
                    inlay_image.Height = real_height;
                    inlay_image.Width = real_width;
                }
            }
        }

        // load inlay and backpage as bitmapimage
        private void load_inlay(bool load_backside) {

            string gamedir = ((gameentry)game_listbox.SelectedItem).game_path;
            string inlay_search = null;

            // ensure that the some type of backside item exists before creating path
            if (load_backside == false) {
                inlay_search = @"\Extras\Inlay";
            }
            else {
                inlay_search = @"\Extras\Inlay_back";
            }

            if (File.Exists(app_config.dir_base + gamedir + inlay_search + ".jpg")) {
                inlay_search = inlay_search + ".jpg";
            }
            else if (File.Exists(app_config.dir_base + gamedir + inlay_search + ".png")) {
                inlay_search = inlay_search + ".png";
            }
            else { return; }    // abort function if nothing is found

            // create dynamic resized copy
            BitmapImage mySource = new BitmapImage();
            mySource.BeginInit();
            mySource.UriSource = new Uri(app_config.dir_base + gamedir + inlay_search);
            // OnLoad reads the whole file at EndInit, so the image file is not kept open after
            // loading.
            mySource.CacheOption = BitmapCacheOption.OnLoad;
            mySource.EndInit();
            inlay_image.Source = mySource;

            // size inlay in accordance with userprefs and general scale controls
            adjust_inlaysize(mySource);
            inlay_image.SnapsToDevicePixels = true;
            inlay_image.UseLayoutRounding = true;
        }

        // scripting that interacts with game list
        private void taplistbox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {

            string gamedir = null;
            idx_grid.Items.Clear();

            // do nothing if listbox is empty or no valid entry has been selected
            var tap_listbox = (ListBox)sender;
            if (tap_listbox.SelectedIndex == -1) {
                return;
            }

            // get root dir
            if (game_listbox.SelectedIndex != -1) {
                gamedir = ((gameentry)game_listbox.SelectedItem).game_path;
            }

            // load cassette_image
            string tapscan = app_config.dir_base + gamedir + @"\Extras\" + ((tapentry)tap_listbox.SelectedItem).cassette_scan;
            if (File.Exists(tapscan)) {
                BitmapImage mySource = new BitmapImage();
                mySource.BeginInit();
                mySource.UriSource = new Uri(tapscan);
                // The cassette scan is decoded at no more than 1000 pixels wide, which keeps
                // memory low for large scans.
                mySource.DecodePixelWidth = 1000;
                mySource.CacheOption = BitmapCacheOption.OnLoad;
                mySource.EndInit();
                cassette_image.Source = mySource;
            }

            // add loading scheme
            string tap_path = ((tapentry)tap_listbox.SelectedItem).full_path;
            tap_path = Path.ChangeExtension(tap_path, ".idx");

            // add tap_index values to listview if an index-file exists
            if (File.Exists(tap_path)) {
                // An .idx file has one entry per line: an offset, optional whitespace, then a
                // name. Text after ';' is a comment.
                using (StreamReader sr = new StreamReader(tap_path)) {
                    char[] splitchar = { ' ', '\t' };
                    string linetoread;
                    string[] token = null;

                    while ((linetoread = sr.ReadLine()) != null) {

                        int offset = 0;
                        string filename = null;

                        // get a token ignoring whitespace at beginning and any comments
                        int comment_start = linetoread.IndexOf(";");
                        if (comment_start >= 0) {
                            linetoread = linetoread.Substring(0, comment_start);
                        }

                        linetoread = linetoread.Trim();

                        // The split stops at the first space or tab, so a name may contain spaces.
                        // For example, "1A00 Part two" gives "1A00" and "Part two".
                        token = linetoread.Split(splitchar,2);


                        if (token.Count() > 0) {
                            // convert hex values to integer and add as offset in listbox
                            // if no integer value is readable, try as hex
                            if (!int.TryParse(token[0], out offset)) {
                                try {
                                    offset = Convert.ToInt32(token[0], 16);
                                }
                                catch {
                                    // A blank or comment-only line leaves one empty token. That
                                    // token fails both parses and is skipped here.
                                    continue; // skip to next line in .idx file          
                                }
                            }
                            if (token.Count() == 2) {
                                filename = token[1];
                            }
                            idx_grid.Items.Add(new indexentry(offset, filename));
                        }
                    }
                }
            }
        }

        // scripting that interacts with game list
        private void gamelistbox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {

            string gamedir;

            var game_listbox = (ListBox)sender;
            if (game_listbox.SelectedIndex == -1) {
                return;
            }
            else {
                gamedir = ((gameentry)game_listbox.SelectedItem).game_path;
            }

            // clear inlay and backpage on selection change
            front_image.Source = null;
            cassette_image.Source = null;

            // load front_image
            string frontimage = app_config.dir_base + ((gameentry)game_listbox.SelectedItem).game_path + @"\Front.jpg";
            Title_box.Text = adjust_stringarticle(((gameentry)game_listbox.SelectedItem).game_title);
            Year_box.Text = ((gameentry)game_listbox.SelectedItem).game_year;
            Publisher_box.Text = ((gameentry)game_listbox.SelectedItem).game_publisher;
            Loader_box.Text = ((gameentry)game_listbox.SelectedItem).game_loader;

            if (File.Exists(frontimage)) {
                BitmapImage mySource = new BitmapImage();
                mySource.BeginInit();
                mySource.UriSource = new Uri(frontimage);
                // The front cover is decoded at 640 pixels wide, which is enough for a 330-wide
                // display.
                mySource.DecodePixelWidth = 640;
                mySource.CacheOption = BitmapCacheOption.OnLoad;
                mySource.EndInit();
                front_image.Source = mySource;

            }

            // enable/disable buttons and textboxes that indicate whether or not a download scheme is needed
            if ((File.Exists(app_config.dir_base + gamedir + @"\Extras\Inlay.jpg")) ||
                (File.Exists(app_config.dir_base + gamedir + @"\Extras\Inlay.png"))) {

                button_inlay.IsEnabled = true;
                hyperlink_text_inlay_front.Text = "Click to open in external image viewer";
            }
            else {
                button_inlay.IsEnabled = false;
                hyperlink_text_inlay_front.Text = null;
            }

            if ((File.Exists(app_config.dir_base + gamedir + @"\Extras\Inlay_back.jpg")) ||
                (File.Exists(app_config.dir_base + gamedir + @"\Extras\Inlay_back.png"))) {

                button_inlay_back.IsEnabled = true;
                hyperlink_text_inlay_back.Text = "Click to open in external image viewer";
            }
            else {
                button_inlay_back.IsEnabled = false;
                hyperlink_text_inlay_back.Text = null;
            }

            // load instructions
            if (File.Exists(app_config.dir_base + gamedir + @"\Extras\Instructions.pdf")) {
                inst_browser.Source = new Uri(app_config.dir_base + gamedir + @"\Extras\Instructions.pdf");
                hyperlink_text_instructions.Text = "Click to open in external pdf viewer";
            }
            else { 
                inst_browser.Source = null; 
                hyperlink_text_instructions.Text = null;
            }

            // enable/disable hyperlinks for extras file
            if (File.Exists(app_config.dir_base + gamedir + @"\Extras\Extras.zip")) {
                hyperlink_text_extras.Text = "Click to open zip file in an external program";
            }
            else {
                hyperlink_text_extras.Text = null;
            }

            // obtain tap data
            sql ingamedb = new sql(app_config.sqlite_db);

            if (game_listbox.SelectedIndex >= 0) {
                ingamedb.create_taplist(tap_listbox, (int)((gameentry)game_listbox.SelectedItem).game_id, app_config.dir_base + ((gameentry)game_listbox.SelectedItem).game_path);
            }

            // check box that toggles autoload
            if (app_config.autoload_inlay == 1) {        // if auto_load is on, force load inlay if one exists
                load_inlay(false);
            }
        }

        private void button_inlay_Click(object sender, RoutedEventArgs e) {
            load_inlay(false);
        }

        private void button_inlay_back_Click(object sender, RoutedEventArgs e) {
            load_inlay(true);
        }

        private void inlay_size_Changed(object sender, RoutedEventArgs e) {
            if (inlay_image.Source != null) {
                adjust_inlaysize((BitmapImage)inlay_image.Source);
            }
        }


        // play double clicked tap file in emulator
        private void execute_tap(object sender, RoutedEventArgs e) {

            // do nothing if listbox is empty or no valid entry has been selected
            if (tap_listbox.SelectedIndex == -1) {
                return;
            }

            // if loader is relocatable and nova is used, stream tap file to nova
            // else execute emulator with game to run on normal speed
            // 48k speccy play speed is default until switching to turbo is handled by the implemented snapshots
            if (app_config.use_nova == 1) {

                // set variable for path first
                string tap_path = ((tapentry)tap_listbox.SelectedItem).full_path;
                // A tape chosen from the tape list is always streamed from byte 20 of the file.
                uint offset = 20;
                bool leds_disabled = false;

                if (nova_no_leds.IsChecked == true) {
                    leds_disabled = true;
                }

                // if a thread exist and is running, dispose of it before running a new thread
                if (tap_streamer != null) {
                    if (tap_streamer.Status == TaskStatus.Running) {
                        _cts.Cancel();
                        app_config.nova_port.DiscardInBuffer();                        
                        app_config.nova_port.DiscardOutBuffer();                        
                        app_config.nova_port.Close();

                        tap_streamer.Wait();
                        _cts.Dispose();
                        _cts = null;
                        tap_streamer.Dispose();
                        tap_streamer = null;
                    }
                }

                // The task is created but not started. It starts right away only with auto play;
                // otherwise button_nova_start_Click starts it while its status is still Created.
                _cts = new System.Threading.CancellationTokenSource();
                tap_streamer = new Task(() => this.play_tapfile(tap_path, offset, _cts.Token, leds_disabled), _cts.Token, TaskCreationOptions.LongRunning);
                if (nova_auto_play.IsChecked == true) { tap_streamer.Start(); }
                else { this.Dispatcher.InvokeAsync(() => nova_status.Content = "Tape image loaded"); }
            }
            else { 
            
                string tap_path = ((tapentry)tap_listbox.SelectedItem).full_path;

                try {
                    System.Diagnostics.Process.Start(app_config.emulator, "\"" + tap_path + "\"");
                }
                catch {
                    MessageBox.Show("Unable to execute TAP. Did you specify incorrect path to emulator?", "Error!", MessageBoxButton.OK);
                }
            }
        }

        // play double clicked tap file in emulator
        private void execute_tap_offset(object sender, RoutedEventArgs e) {

            // do nothing if listbox is empty or no valid entry has been selected
            bool disable_leds = false;

            if (nova_no_leds.IsChecked == true) {
                disable_leds = true;
            }

            // if loader is relocatable and nova is used, stream tap file to nova
            // else execute emulator with game to run on normal speed
            // 48k speccy play speed is default until switching to turbo is handled by the implemented snapshots
            if (app_config.use_nova == 0) {
                return;
            }

            // prevent execution if listbox is empty or no item is selected
            if (tap_listbox.SelectedIndex == -1) {
                return;
            }

            // prevent execution if no item is selected
            if (idx_grid.SelectedIndex == -1) {
                return;
            }

            // set variable for path first
            string tap_path = ((tapentry)tap_listbox.SelectedItem).full_path;
            // An offset from the index file is used as the start byte for convert_pulsedata, in
            // place of 20.
            uint offset = (uint)((indexentry)idx_grid.SelectedItem).tap_offset;              // set offset

            // if a thread exist and is running, dispose of it before running a new thread
            if (tap_streamer != null) {
                // This stops a running stream without closing the port first, so Wait lasts until
                // the current block has been written.
                if (tap_streamer.Status == TaskStatus.Running) {
                    _cts.Cancel();
                    tap_streamer.Wait();
                    _cts.Dispose();
                    _cts = null;
                    tap_streamer.Dispose();
                    tap_streamer = null;
                }
            }

            _cts = new System.Threading.CancellationTokenSource();
            tap_streamer = new System.Threading.Tasks.Task(() => this.play_tapfile(tap_path, offset, _cts.Token, disable_leds), _cts.Token, TaskCreationOptions.LongRunning);
            if (nova_auto_play.IsChecked == true) { tap_streamer.Start(); }
            else { this.Dispatcher.InvokeAsync(() => nova_status.Content = String.Format("Tape image loaded at offset 0x{0:X8}", offset)); }

        }
        
        // open inlay with userdefined app
        public void hyperlink_open_inlay(object sender, System.Windows.Navigation.RequestNavigateEventArgs e) {
            load_external("Inlay", app_config.image_viewer);
        }

        // open inlay_backside with userdefined app
        public void hyperlink_open_inlay_back(object sender, System.Windows.Navigation.RequestNavigateEventArgs e) {
            load_external("Inlay_back", app_config.image_viewer);
        }

        // open instructions with userdefined app
        public void hyperlink_open_instructions(object sender, System.Windows.Navigation.RequestNavigateEventArgs e) {
            load_external("Instructions", app_config.pdf_reader);
        }

        // open extras with userdefined app
        public void hyperlink_open_extras(object sender, System.Windows.Navigation.RequestNavigateEventArgs e) {
            load_external("Extras", app_config.zip_archiver);
        }

        // config tab buttons and controls
        private void file_dragover(object sender, System.Windows.DragEventArgs e) {
            e.Handled = true;
        }

        private void file_drop(object sender, System.Windows.DragEventArgs e) {
            var textbox = (TextBox)sender;

            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first of several dropped files is used.
                textbox.Text = paths[0];
            }

            // update config after drag'n'drop
            update_config();
        }

        private void checkbox_nova_Checked(object sender, System.Windows.RoutedEventArgs e) {
            if (checkbox_nova.IsChecked == true) {
                configtextbox_emulator.IsEnabled = false;
                app_config.use_nova = 1;
            }
            else if (checkbox_nova.IsChecked == false) {
                configtextbox_emulator.IsEnabled = true;
                app_config.use_nova = 0;
                app_config.emulator = configtextbox_emulator.Text;
            }
        }

        private void checkbox_defaultimage_viewer_Checked(object sender, System.Windows.RoutedEventArgs e) {
            if (checkbox_defaultimage_viewer.IsChecked == true) {
                configtextbox_image_viewer.IsEnabled = false;
                app_config.image_viewer = "default";
            }
            else if (checkbox_defaultimage_viewer.IsChecked == false) {
                configtextbox_image_viewer.IsEnabled = true;
                app_config.image_viewer = configtextbox_image_viewer.Text;
                if (!File.Exists(app_config.image_viewer)) {
                    app_config.image_viewer = "default";
                }
            }
        }

        private void checkbox_defaultpdf_reader_Checked(object sender, System.Windows.RoutedEventArgs e) {
            if (checkbox_defaultpdf_reader.IsChecked == true) {
                configtextbox_pdf_reader.IsEnabled = false;
                app_config.pdf_reader = "default";
            }
            else if (checkbox_defaultpdf_reader.IsChecked == false) {
                configtextbox_pdf_reader.IsEnabled = true;
                app_config.pdf_reader = configtextbox_pdf_reader.Text;
                if (!File.Exists(app_config.pdf_reader)) {
                    app_config.pdf_reader = "default";
                }
            }
        }

        private void checkbox_defaultzip_archiver_Checked(object sender, System.Windows.RoutedEventArgs e) {
            if (checkbox_defaultzip_archiver.IsChecked == true) {
                configtextbox_zip_archiver.IsEnabled = false;
                app_config.zip_archiver = "default";
            }
            else if (checkbox_defaultzip_archiver.IsChecked == false) {
                configtextbox_zip_archiver.IsEnabled = true;
                app_config.zip_archiver = configtextbox_zip_archiver.Text;
                if (!File.Exists(app_config.zip_archiver)) {
                    app_config.zip_archiver = "default";
                }
            }
        }

        // set autoload inlay on
        private void checkbox_autoload_Checked(object sender, System.Windows.RoutedEventArgs e) {
            if (checkbox_autoload.IsChecked == true) {
                app_config.autoload_inlay = 1;
            }
            else {
                app_config.autoload_inlay = 0;
            }
        }

        // the button that saves config
        private void button_saveconfig_Click(object sender, System.Windows.RoutedEventArgs e) {
            // The order matters here: the tab is read, the configuration is written, the frontend
            // is reinitialised, and then the file is read back so the tab shows the values as
            // stored.
            update_config();           // obtain all nessecary config variables from form
            app_config.write_config(appdir);        // write configuration file
            initiate_frontend();           // reinitiate frontend immediately once it is written

            // immediately read back updated config
            if (app_config.read_config(appdir) == false) {
                return;
            }

            // re-populate config tab
            set_params();
        }

        // implement folder and executable pickers
        private void button_database_browse_Click(object sender, System.Windows.RoutedEventArgs e) {
 
           // configure open file dialog box
           OpenFileDialog fd = new OpenFileDialog();
           fd.Filter = "sqlite files (*.sqlite)|*.sqlite";   // Filter files by extension
           fd.FilterIndex = 1;
 
           // show open file dialog box
           fd.ShowDialog();
 
           // Process open file dialog box results
           if (!String.IsNullOrEmpty(fd.FileName)) {
               configtextbox_database.Text = fd.FileName; // Save document
               update_config();
           }
        }

        private void button_rootdir_browse_Click(object sender, RoutedEventArgs e) {

            using (Forms.FolderBrowserDialog fd = new Forms.FolderBrowserDialog()) {
                fd.ShowDialog();
                if (!String.IsNullOrEmpty(fd.SelectedPath)) {
                    configtextbox_basedir.Text = fd.SelectedPath;
                    update_config();
                }
            }
        }

        private void button_exportdir_browse_Click(object sender, RoutedEventArgs e) {

            using (Forms.FolderBrowserDialog fd = new Forms.FolderBrowserDialog()) {
                fd.ShowDialog();
                if (!String.IsNullOrEmpty(fd.SelectedPath)) {
                    configtextbox_exportdir.Text = fd.SelectedPath;
                    update_config();
                }
            }
        }

        private void button_exe_browse_Click(object sender, RoutedEventArgs e) {

            // determine which button was clicked and then pair path setter textbox with it
            Button button = (Button)sender;
            TextBox txtbox = null;

            if (button.Name == "button_imageviewer_browse") {
                txtbox = configtextbox_image_viewer;
            }

            if (button.Name == "button_emulator_browse") {
                txtbox = configtextbox_emulator;
            }

            if (button.Name == "button_pdfreader_browse") {
                txtbox = configtextbox_pdf_reader;
            }

            if (button.Name == "button_ziparchiver_browse") {
                txtbox = configtextbox_zip_archiver;
            }

            // return if button clicked doesn't match criteria
            if (txtbox == null) {
                return;
            }

            // configure open file dialog 
            OpenFileDialog fd = new OpenFileDialog();
            fd.Filter = "exe files (*.exe)|*.exe";  // Filter files by extension
            fd.FilterIndex = 1;

            // show open file dialog box
            fd.ShowDialog();

            // Process open file dialog box results
            if (!String.IsNullOrEmpty(fd.FileName)) {
                txtbox.Text = fd.FileName; // Save file
                update_config();
            }
        }
        /// <summary>
        /// The example uses fixed sample values, so the preview shows what the pattern produces.
        /// For example, "%1 (%2)(%3)(%4)" becomes "Commando_(1985)(Elite_Systems_Ltd)(Side_1).tap"
        /// when spaces are not kept.
        /// </summary>
        private void on_filestring_change(object sender, RoutedEventArgs e) {
            // dummy entries
            if (label_filestring == null) {
                return;
            }
            string game_title = "Commando";
            string game_year = "1985";
            string game_pub = "Elite Systems Ltd";
            string game_side = "Side 1";
            string game_loader = "Novaload";
            string game_cat = "942";

            // create new filepath based on current string entered
            string strPattern = textbox_filestring.Text;
            strPattern = strPattern.Replace("%1",game_title);
            strPattern = strPattern.Replace("%2",game_year);
            strPattern = strPattern.Replace("%3",game_pub);
            strPattern = strPattern.Replace("%4",game_side);
            strPattern = strPattern.Replace("%5",game_loader);
            strPattern = strPattern.Replace("%6",game_cat);
            strPattern += ".tap";

            if (checkbox_fillspace.IsChecked == false) {
                strPattern = strPattern.Replace(" ","_");
            }
            // A WPF Label treats a single underscore as an access-key marker. Doubling it makes
            // underscores display literally.
            label_filestring.Content = strPattern.Replace("_","__");
        }
        private void completed_export(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
            button_export_taps.IsEnabled = true;
            button_export_cancel.IsEnabled = false;
        }
        private void updateprogress_export(object sender, System.ComponentModel.ProgressChangedEventArgs e) {
            export_progressbar.Value = e.ProgressPercentage;
        }
        private void onclick_button_export_taps(object sender, RoutedEventArgs e) {
            // An empty path, a lone backslash or a folder that does not exist stops the export
            // before the worker is created.
            if (app_config.export_dir == null || app_config.export_dir == "" || app_config.export_dir == @"\" || !Directory.Exists(app_config.export_dir)) {
                MessageBox.Show("Set a valid base path for tap-file export and try again", "Error", System.Windows.MessageBoxButton.OK);
                return;
            }

            // arguments for the export worker are passed in a list
            List<Object> taskList = new List<Object>();
            button_export_taps.IsEnabled = false;
            button_export_cancel.IsEnabled = true;

            // configure worker
            export_worker = new System.ComponentModel.BackgroundWorker();
            // create_exportlist runs on a worker thread. Progress and completion events are raised
            // back on the UI thread, so those handlers may touch controls.
            export_worker.DoWork += new System.ComponentModel.DoWorkEventHandler(gamedb.create_exportlist);
            export_worker.WorkerSupportsCancellation = true;
            export_worker.WorkerReportsProgress = true;
            export_worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(completed_export);
            export_worker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(updateprogress_export);
            taskList.Add(textbox_filestring.Text);
            taskList.Add(app_config.dir_base);
            taskList.Add(app_config.export_dir);
            taskList.Add(export_worker);
            taskList.Add(checkbox_fillspace.IsChecked == true);
            export_worker.RunWorkerAsync(taskList);
        }

        /// <summary>
        /// The port's stream is disposed so that a write blocked inside play_tapfile fails and the
        /// task ends.
        /// </summary>
        private void button_nova_stop_Click(object sender, RoutedEventArgs e) {
            if (_cts != null) {
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
                // after a playback that ended by itself the port is already closed
                if (app_config.nova_port != null && app_config.nova_port.IsOpen) {
                    app_config.nova_port.BaseStream.Dispose();
                }
            }
            this.Dispatcher.InvokeAsync(() => nova_status.Content = "Playback ended. Select new file or offset to load...");
        }

        private void button_nova_start_Click(object sender, RoutedEventArgs e) {

            // Only a task still in the Created state can be started; calling Start on a running or
            // finished task would throw.
            if (tap_streamer != null) {
                if (tap_streamer.Status == TaskStatus.Created) {
                    tap_streamer.Start();
                }
            }
            else {
                nova_status.Content = "No tape image loaded. Double click a tap-file or offset entry to load.";
            }
        }

        /// <summary>
        /// Turns a .tap file into the 16-bit little-endian timer stream the device plays. The
        /// output is a lead-in, then one value per pulse, then a 0x0000 terminator. It returns null
        /// if the file cannot be read, and that case is reported with a message box.
        /// </summary>
        public static byte[] convert_pulsedata(string file_path, uint offset) {

            // overall configuration
            nova_stream ns = new nova_stream { tap_file = file_path };                        // load file
            byte[] tap_data;                // bytes read from the .tap file
            UInt16 tap_length = 0;          // length of pulse for timer_stream
            UInt32 total_msduration = 0;    // temporary values, rounded durations
            byte data_length;               // to be obtained from loaded byte array
            // Each .tap pulse unit becomes 8 timer ticks, and this factor stretches them by about
            // 1.5 % to match the device timer. Both the short-pulse path and the long-pause path
            // use it.
            float div_ratio = 1.0149729F;   // this is used to scale the measured pulse length to what the timer expects
            // Reading starts at the caller's byte offset. execute_tap passes 20, and index entries
            // pass their own offset, so the caller decides where pulse data begins.
            uint pos = offset;              // start reading at offset
            List<byte> timer_stream = new List<byte>();

            // open file into tapped byte array
            try {
                tap_data = File.ReadAllBytes(ns.tap_file);
            }
            catch {
                MessageBox.Show("Unable to open .tap file", "Error!", System.Windows.MessageBoxButton.OK);
                return null;
            }

            // add lead-in of 16 maximum length pulses
            for (int lead_in = 0; lead_in < 16; lead_in++) {
                timer_stream.Add(0xFF);
                timer_stream.Add(0xFF);
            }

            // convert pulse lengths to timer values
            while (pos < tap_data.Length) {

                data_length = tap_data[pos++];
                if (data_length != 0) {
                    // A non-zero byte is a short pulse. For example, 0x30 = 48 gives 48 * 8 = 384,
                    // and 384 * 1.0149729 = 389.75, which truncates to 389 (0x0185) and is written
                    // as 0x85, 0x01.
                    tap_length = (UInt16)(data_length * 8 * div_ratio);
                    timer_stream.Add((byte)(tap_length << 0));
                    timer_stream.Add((byte)(tap_length >> 8));
                }
                else {
                    // A zero byte marks a long pulse. The next three bytes are a 24-bit
                    // little-endian length, which is scaled by the same ratio. A file that ends
                    // inside these three bytes makes tap_data[pos++] throw.
                    total_msduration = tap_data[pos++];
                    total_msduration |= ((UInt32)(tap_data[pos++] << 8));
                    total_msduration |= ((UInt32)(tap_data[pos++] << 16));
                    total_msduration = (UInt32)(total_msduration * div_ratio);

                    // A scaled length above 16 bits is split into full 0xFFFF pulses plus a
                    // remainder. For example, 150000 scales to 152245, which is written as 65535,
                    // 65535, 21175.
                    while (total_msduration >= 65535) {
                        timer_stream.Add(0xFF);
                        timer_stream.Add(0xFF);
                        total_msduration -= 65535;
                    }

                    timer_stream.Add((byte)(total_msduration << 0));
                    timer_stream.Add((byte)(total_msduration >> 8));
                }
            }

            // add two trailing 0x00 at the end of file
            timer_stream.Add(0);
            timer_stream.Add(0);

            // return file as byte array
            return timer_stream.ToArray();
        }

        // calculate sha2-256 hash of a file
        public static string generate_sha256(string file_path) {
            using (FileStream stream = File.Open(file_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                return BitConverter.ToString(SHA256.Create().ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        // emulate the original tape in timer values as this is what the timer reads in
        private void play_tapfile(string tap_file, uint offset, CancellationToken token, bool disable_leds) {

            int counter = 0;
            // convert_pulsedata returns null when the file cannot be read; nothing is sent then.
            byte[] tap_file_parsed = convert_pulsedata(tap_file, offset);
            if (tap_file_parsed == null) {
                return;
            }

            // prepare port and buffers
            if (!app_config.nova_port.IsOpen) {
                app_config.nova_port.DtrEnable = true;
                app_config.nova_port.Open();
            }
            // Leftover input is cleared before the reset command, so the ReadLine below sees only
            // the reply to this reset.
            app_config.nova_port.ReadExisting();
            // ReadLine blocks for at most 200 ms. If the device stays silent, a TimeoutException
            // escapes and ends the task. Writes never time out, so a full device buffer holds the
            // loop until the device drains it or the port is closed from the UI thread.
            app_config.nova_port.ReadTimeout = 200;
            app_config.nova_port.WriteTimeout = System.IO.Ports.SerialPort.InfiniteTimeout;
            app_config.nova_port.DiscardInBuffer();

            // perform reset of nova
            app_config.nova_port.Write(new Byte[] { 0x00, 0xff }, 0, 2);

            // get response to confirm reset
            app_config.nova_port.ReadLine();

            // set LED flashing
            if (disable_leds == true) {
                app_config.nova_port.Write(new Byte[] { 0x00, 0x40 }, 0, 2);
            }
            else {
                app_config.nova_port.Write(new Byte[] { 0x00, 0x41 }, 0, 2);
            }

            int last = 0;

            // stream file in blocks of 4096 bytes
            while (counter < tap_file_parsed.Length) {

                if (token.IsCancellationRequested) {
                    app_config.nova_port.Close();
                    break;
                }
                try {

                    // stream only the remaining number of bytes of the file if less than 4096 are left
                    if (counter > tap_file_parsed.Length - 4096) {
                        last = tap_file_parsed.Length - counter;
                    }
                    else { last = 4096; }

                    app_config.nova_port.BaseStream.Write(tap_file_parsed, counter, last);
                    counter += last;
                }
                // a failed write (port closed or device gone) ends the stream
                catch {
                    break;
                }

                // update the ui thread from the streaming thread
                this.Dispatcher.InvokeAsync(() => UpdateTransferCounter(counter));
            }

            // wait up to five seconds for the remaining data to be played
            if (app_config.nova_port.IsOpen) {
                // This is 500 sleeps of 10 ms, about five seconds, so the device can play what is
                // still buffered before the port is closed. Cancelling cuts the wait short.
                for (int x = 0; x < 500; x++) {
                    System.Threading.Thread.Sleep(10);

                    // execute_tap and the Stop button may already have closed the port
                    if (token.IsCancellationRequested) {
                        if (app_config.nova_port.IsOpen) {
                            app_config.nova_port.ReadExisting();
                            app_config.nova_port.DiscardOutBuffer();
                            app_config.nova_port.Close();
                        }
                        break;
                    }
                }
            }

            // stop timer
            if (!token.IsCancellationRequested) {
                if (app_config.nova_port.IsOpen) {
                    app_config.nova_port.ReadExisting();
                    app_config.nova_port.DiscardOutBuffer();
                    app_config.nova_port.Close();
                }
            }

            this.Dispatcher.InvokeAsync(() => nova_status.Content = "Playback ended. Select new file or offset to load...");
        }

        // update the playback counter
        private void UpdateTransferCounter(int bytestransferred)
        {
                // Every pulse is two bytes in the stream, so the byte count is halved. For
                // example, 8192 bytes sent reads as 4096 pulses.
                nova_status.Content = "Playback in progress. " + bytestransferred / 2 + " pulses transferred...";
        }

        private void checkbox_underscores_filenames_Checked(object sender, System.Windows.RoutedEventArgs e) {
            // The preview is recalculated when the spaces option changes. The sender is not used.
            on_filestring_change(null, null);
        }

        private void button_export_cancel_Click(object sender, RoutedEventArgs e) {
            // CancelAsync only sets a flag. The export stops once the worker checks it, and
            // completed_export then enables Export again.
            if (export_worker.IsBusy) { export_worker.CancelAsync(); }
            button_export_cancel.IsEnabled = false;
        }
        
        private void rebuild_gamelist(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            // obtain tap data
            using (var db = new System.Data.SQLite.SQLiteConnection(gamedb.db)) {
                db.Open();
                // "%" makes LIKE match every publisher. Combo index 0 also keeps this, so it
                // stands for all publishers.
                string selected_publisher = "%";    // always default to reading all entries in game_listbox

                // if a publisher has been specified, redo query to filter by publisher
                if (publisher_combobox.SelectedIndex > 0) {
                    selected_publisher = ((publisherentry)publisher_combobox.SelectedItem).publisher_entryname;
                }

                string query = "SELECT * FROM games WHERE game_publisher LIKE @publisher ORDER BY game_title";
                game_listbox.Items.Clear();

                using (var cmd = new System.Data.SQLite.SQLiteCommand(query, db)) {
                    // The publisher is passed as a parameter, so quotes in a name cannot break the
                    // query.
                    cmd.Parameters.AddWithValue("@publisher", selected_publisher);
                    using (var reader = cmd.ExecuteReader()) {
                        while (reader.Read()) {
                            // The casts assume non-null text columns. A NULL value in the database
                            // makes the cast throw.
                            game_listbox.Items.Add(new gameentry((long)reader["id"], (string)reader["game_title"], (string)reader["game_year"], (string)reader["game_publisher"],
                                              (string)reader["game_path"], (string)reader["game_loader"]));
                        }
                    }
                }
            }
        }
    }
}
