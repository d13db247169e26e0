using System;
using System.IO;
using System.Windows;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Linq;

public class nova_stream
{
	public string tap_file;             //where to store the FIRST sample, required for tap-to-nova conversions 

	// this is basically a pulseOptions object, but since we're not really using pulses
	// we'll cut out the middle man and simply keep track of these variables ourselves
	public float frequency;
	public uint offset;

	// constructor - do nothing except initialize some member vars
	public nova_stream()
	{
		// frequency and offset - use default values for now
		frequency = 985248;
		offset = 20;
	}

};

public class configuration
{
	public string sqlite_db;
	public string dir_base;
	public string emulator;
	public int autoload_inlay;
	public string pdf_reader;
	public string image_viewer;
	public string zip_archiver;
	public string export_dir;
	public int use_nova;
	public string nova_comport;
	public SerialPort nova_port;
	public string nova_versionstring;

	public configuration()
	{
		//empty constructor
	}

	//Simple configuration reader function
	private string read_config_parameter(string[] config_line, string parameter)
	{
		// Each key is used as a case-insensitive regex pattern and matched anywhere in the key
		// text. The first line that matches wins, so key order in the file decides the result when
		// keys overlap.
		for (uint i = 0; i < config_line.Count(); i++)										//For each line in array:
		{
			string[] t = config_line[i].Split('=');											//Divide line into Key - Value
			if (Regex.IsMatch(t[0], parameter, RegexOptions.IgnoreCase) == true)			//if the Key corresponds with characters from the parameter: 
			{																				//proceed (so "emu" = "emulator")
				// Only the text between the first and second '=' is returned. Trimming removes the
				// spaces written around '=' by write_config.
				return t[1].Trim();															//Return Value without whitespaces, because they can be considered part of the path
			}
		}
		// A missing key yields an empty string rather than null. Callers, such as the EndsWith
		// checks below, rely on this.
		return ("");																		//Return nothing
	}

	//Main configuration reader
	public bool read_config(string configpath)
	{
		string[] config_file = null;

		try
		{
			// The file name is appended directly, so configpath must already end with a path
			// separator.
			config_file = File.ReadAllLines(configpath + "config.cfg");									//Read config files into array
		}

		catch
		{
			//Display a warning if no configuration file was found
			MessageBox.Show("Failed to load config file. Creating blank\nconfig.cfg in the application folder.", "Info!", MessageBoxButton.OK);

			return false;
		}

		if (config_file != null)
		{
			sqlite_db = read_config_parameter(config_file, "sqlite_db");							//Database location after base directory
			dir_base = read_config_parameter(config_file, "base_dir");								//Base directory
			emulator = read_config_parameter(config_file, "emulator");								//Emulator location
			pdf_reader = read_config_parameter(config_file, "pdf_reader");							//PDF reader location
			image_viewer = read_config_parameter(config_file, "image_viewer");						//Image viewer location
			zip_archiver = read_config_parameter(config_file, "zip_archiver");						//Zip archiver location
			export_dir = read_config_parameter(config_file, "export_dir");							//Export destination directory
			// A missing or non-numeric value leaves the field at 0 because TryParse writes 0 on
			// failure.
			int.TryParse(read_config_parameter(config_file, "use_nova"), out use_nova);				//Use_NOVA true / false
			int.TryParse(read_config_parameter(config_file, "autoload_inlay"), out autoload_inlay);	//Autoload inlay scans true / false
			// The empty check keeps an unset directory empty instead of turning it into a bare
			// backslash. Later code concatenates relative paths onto these values.
			if (dir_base.EndsWith(@"\") == false && dir_base != "") dir_base += @"\";				//Make sure base directory ends with backslash
			if (export_dir.EndsWith(@"\") == false && export_dir != "") export_dir += @"\";			//Make sure export directory ends with backslash
			// "default" is also what write_config saves back, so a missing program path is not
			// kept across saves.
			if (File.Exists(image_viewer) == false) image_viewer = "default";						//Null image viewer
			if (File.Exists(pdf_reader) == false) pdf_reader = "default";							//Null pdf reader

			string[] comPortNames = SerialPort.GetPortNames();
			nova_comport = "None";
			// A port left open by an earlier probe is released, so that it can be probed again.
			if (nova_port != null) nova_port.Dispose();
			nova_port = null;
			nova_versionstring = "NOVA adapter not found";

			// Every port is probed in turn. The loop stops at the first one whose reply line
			// contains the adapter name, and that port is left open in nova_port.
			for (int i = 0; i < comPortNames.Count(); i++)
			{
				nova_port = new SerialPort(comPortNames[i], 9600, Parity.None, 8, StopBits.One);
				
				try
				{
					// The port is opened with DTR raised.
					nova_port.DtrEnable = true;
					nova_port.Open();
					if (nova_port != null && nova_port.IsOpen == true)
					{
						nova_port.ReadTimeout = 100;
						nova_port.WriteTimeout = SerialPort.InfiniteTimeout;
						// Any bytes already waiting are discarded so the reply line comes only
						// from the probe below.
						nova_port.ReadExisting();
						nova_port.Write(new byte[] { 0x00, 0xFF }, 0, 2);
						// ReadLine waits at most 100 ms. A silent port throws TimeoutException,
						// which the catch turns into trying the next port.
						string r = nova_port.ReadLine();
						if (r.IndexOf("NOVA Tape Adapter", 0) != -1)
						{
							nova_comport = comPortNames[i];
							nova_versionstring = r;
							break;
						}

						// A port that answered with something else is released, and the "not
						// found" values are restored before the next probe.
						nova_port.Close();
						nova_port.Dispose();
						nova_port = null;
						nova_versionstring = "NOVA adapter not found";
						nova_comport = "None";

					}
				}
				catch
				{
					// Error port: release it, keep trying
					nova_port.Dispose();
					nova_port = null;
				}
			}
		}
		// True means only that the file was read; it is returned whether or not an adapter was
		// found.
		return true;
	}

	public bool write_config(string configpath)
	{
		if (File.Exists(configpath + "config.cfg"))
		{
			try
			{
				// The old file is deleted first, so a failure here leaves the existing settings
				// untouched.
				File.Delete(configpath + "config.cfg");
			}
			catch
			{
				MessageBox.Show("Unable to write config.cfg", "Error!", MessageBoxButton.OK);
				return false;
			}
		}

		try
		{
			using (StreamWriter writetext = new StreamWriter(configpath + "config.cfg"))
			{
				writetext.WriteLine("sqlite_db = " + sqlite_db);
				writetext.WriteLine("base_dir = " + dir_base);
				writetext.WriteLine("emulator = " + emulator);
				writetext.WriteLine("image_viewer = " + image_viewer);
				writetext.WriteLine("pdf_reader = " + pdf_reader);
				writetext.WriteLine("zip_archiver = " + zip_archiver);
				writetext.WriteLine("export_dir = " + export_dir);
				writetext.WriteLine("autoload_inlay = " + autoload_inlay.ToString());
				// nova_comport is not saved; it is found again by probing on every read_config.
				writetext.WriteLine("use_nova = " + use_nova.ToString());

				MessageBox.Show("Your new config.cfg file has been written", "Info!", MessageBoxButton.OK);
				return true;
			}
		}
		catch
		{
			MessageBox.Show("Unable to write config.cfg", "Error!", MessageBoxButton.OK);
			return false;
		}
	}
}
