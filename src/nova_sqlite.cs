/*
 * Reads the games and taps tables of a SQLite database into small entry objects that fill WPF list
 * and combo boxes, and copies tap files out to an export folder under names built from a format
 * string. Every method opens its own short-lived connection from the string built in the sql
 * constructor. A tap row counts only when a file on disk has the same SHA-256 as the row, computed
 * through NOVA.MainWindow.generate_sha256. create_exportlist runs as a BackgroundWorker DoWork
 * handler and reads its settings from a positional argument list.
 */
using System;
using System.Data.SQLite;
using System.Windows.Controls;
using System.IO;
using System.Windows;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Pairs a position within a tap with a label for that position.
/// </summary>
public class indexentry
{
	public long tap_offset { get; set; }        //helper to keep track of play positions
	public string tap_entryname { get; set; }   //helper to keep track of play positions

	public indexentry(long in_tap_offset, string in_tap_entryname)
	{
		tap_offset = in_tap_offset;
		tap_entryname = in_tap_entryname;
	}
}

public class publisherentry
{
	public string publisher_entryname { get; set; }

	public publisherentry(string in_publisher_name)
	{
		publisher_entryname = in_publisher_name;
	}
}

public class gameentry
{
	public long game_id { get; set; }
	public string game_title { get; set; }
	public string game_year { get; set; }
	public string game_publisher { get; set; }
	public string game_loader { get; set; }
	public string game_path { get; set; }

	/// <summary>
	/// Parameter order is path before loader, unlike the property order, so callers must pass them
	/// in this order.
	/// </summary>
	public gameentry(long id, string title, string year, string publisher, string path, string loader)
	{
		game_id = id;
		game_title = title;
		game_year = year;
		game_publisher = publisher;
		game_loader = loader;
		game_path = path;
	}
}

public class fileentry             //(plus NovaTap)
{
	public string filename;						//Exact filename of the localized image file
	public string sha256;						//SHA256 checksum of the localized image file

	private fileentry(string in_filename, string in_sha256)
	{
		filename = in_filename;
		sha256 = in_sha256;
	}
}

/// <summary>
/// One taps row joined to a local file that matched its hash; full_path is that file on disk and
/// filename only its name part.
/// </summary>
public class tapentry
{
	public long tap_id { get; set; }
	public long game_id { get; set; }
	public string filename { get; set; }
	public long filesize { get; set; }
	public string sha256 { get; set; }
	public string full_path { get; set; }
	public string cassette_scan { get; set; }
	public long tape_number { get; set; }
	public long tape_side { get; set; }

	public tapentry(long in_tap_id, long in_game_id, string in_filename, long in_filesize, string in_sha256, string in_full_path, string in_cassette_scan, long in_tape_number, long in_tape_side)
	{
		tap_id = in_tap_id;
		game_id = in_game_id;
		filename = in_filename;
		full_path = in_full_path;
		filesize = in_filesize;
		sha256 = in_sha256;
		cassette_scan = in_cassette_scan;
		tape_number = in_tape_number;
		tape_side = in_tape_side;
	}
}

public class sql
{
	public string db;
	public sql(string database)
	{
		// Each method builds a fresh connection from this string, so no connection stays open
		// between calls.
		db = String.Format("Data source={0};version=3", database);
	}

	public void create_list(ListBox lb)
	{
		using (SQLiteConnection connection = new SQLiteConnection(db))
		{
			connection.Open();                                                      //Open connection
			using (SQLiteCommand command = new SQLiteCommand("SELECT * FROM games ORDER BY game_title", connection))
			{       //SQL command
				using (SQLiteDataReader dr = command.ExecuteReader())               //Execute SQL command
				{
					while (dr.Read())                                               //Read each row from the result returned by SQLite
					{                                                               //instantiate new entries
						// Each column is cast directly, so a NULL in any of them throws, because
						// DBNull does not cast to string or long.
						lb.Items.Add(new gameentry((long)dr["id"], (string)dr["game_title"], (string)dr["game_year"], (string)dr["game_publisher"], (string)dr["game_path"], (string)dr["game_loader"]));
					}
				}
			}
		}
	}

	public void create_publisherlist(ComboBox cb)
	{
		using (SQLiteConnection connection = new SQLiteConnection(db))
		{
			// Added before the query so it sits at index 0, the item selected at the end.
			cb.Items.Add(new publisherentry("All publishers"));
			connection.Open();                                                      //Open connection
			// GROUP BY yields one row per distinct publisher in alphabetical order; only the
			// publisher column is read from each row.
			using (SQLiteCommand command = new SQLiteCommand("SELECT * FROM games GROUP BY game_publisher ORDER BY game_publisher", connection))
			{       //SQL command
				using (SQLiteDataReader dr = command.ExecuteReader())               //Execute SQL command
				{
					while (dr.Read())                                               //Read each row from the result returned by SQLite
					{                                                               //instantiate new entries
						cb.Items.Add(new publisherentry((string)dr["game_publisher"]));
					}
				}
			}
			cb.SelectedIndex = 0;
		}
	}

	public void create_taplist(ListBox lb, int game_index, string game_path)
	{
		// Cleared first so that a null or missing path leaves the list empty instead of showing
		// the previous game's taps.
		lb.Items.Clear();

		if (game_path == null)
		{
			return;
		}

		if (Directory.Exists(game_path) == false)
		{
			//Directory can't be found
			return;
		}
		// Only .tap files directly in the game folder are found; subfolders are not searched.
		string[] in_files = Directory.GetFiles(game_path, "*.tap");

		using (SQLiteConnection connection = new SQLiteConnection(db))
		{
			connection.Open();                                                      //Open connection
			// The correlated subquery keeps, for each sha256 within the game, only the row whose
			// filename sorts first; for example rows "b.tap" and "a.tap" with the same hash give
			// just the "a.tap" row.
			using (SQLiteCommand command = new SQLiteCommand(String.Format("SELECT * FROM taps WHERE game_id={0} AND tap_id = (SELECT tap_id FROM taps t1 WHERE taps.sha256=t1.sha256 AND game_id={0} ORDER BY filename LIMIT 1)", game_index), connection))

			{       //SQL command with sequencer to sort out if the same combination of game + sha256 was entered more than once

				using (SQLiteDataReader dr = command.ExecuteReader())								//Execute SQL command
				{
					while (dr.Read())																//Read each row from the result returned by SQLite
					{                                                               
						long tap_id = (long)dr["tap_id"];
						long game_id = (long)dr["game_id"];
						string filename_in_db = (string)dr["filename"];
						long filesize_in_db = (long)dr["filesize"];
						string sha256_in_db = (string)dr["sha256"];                        
						string cassette_scan = (string)dr["cassette_scan"];
						long tape_index = (long)dr["tape_index"];
						long side_index = (long)dr["side_index"];


						// Every local file is hashed again for each database row, so three rows
						// and four files mean twelve hash runs; two identical local files both get
						// listed.
						for (int i = 0; i < in_files.Count(); i++)
						{
							if (sha256_in_db == NOVA.MainWindow.generate_sha256(in_files[i]))		//if any of the localized files matches the current SHA256 
							{																   //then instantiate new entries
								lb.Items.Add(new tapentry(tap_id, game_id, Path.GetFileName(in_files[i]), filesize_in_db, sha256_in_db, in_files[i], cassette_scan, tape_index, side_index));
							}
						}
					}
				}
			}
			lb.SelectedIndex = 0;																	//Select first match
		}
	}

	public string remove_illegals_from_string(string in_string)
	{
		// Colons are turned into dashes before the strip, so "Game: Part 2" becomes "Game- Part
		// 2"; every other invalid file or path character, slashes included, is removed, so a
		// cleaned value cannot add a folder level.
		string strInvalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
		in_string = in_string.Replace(":", "-");
		Regex r = new Regex(string.Format("[{0}]", Regex.Escape(strInvalidChars)));
		in_string = r.Replace(in_string, "");

		return in_string;
	}

	public void create_exportlist(object sender,DoWorkEventArgs e)
	{

		// Expected order: format string, source base folder, target base folder, the worker
		// itself, keep-spaces flag.
		List<object> arguments = e.Argument as List<object>;

		string format = (string)arguments[0];
		string baseSource = (string)arguments[1];
		string baseTarget = (string)arguments[2];
		BackgroundWorker worker = (BackgroundWorker)arguments[3];
		bool keep_spaces = (bool)arguments[4];

		int entries_exported = 0;
		int count_of_taps = 0;

		string output_str;

		using (SQLiteConnection connection = new SQLiteConnection(db))
		{
			connection.Open();																		//Open connection
			using (SQLiteCommand command = new SQLiteCommand("SELECT count(tap_id) from taps", connection))

			{
				// Total used for the progress percentage; with 50 taps, the tenth row reports
				// (100.0 / 50) * 10 = 20.
				count_of_taps = Convert.ToInt32(command.ExecuteScalar());
			}

			// With a LEFT JOIN a tap whose game is missing comes back with NULL game columns, and
			// the string casts below then throw.
			using (SQLiteCommand command = new SQLiteCommand("SELECT * FROM taps LEFT JOIN games on taps.game_id=games.id", connection))

			{
				using (SQLiteDataReader dr = command.ExecuteReader())								//Execute SQL command
				{
					while (dr.Read())																//Read each row from the result returned by SQLite
					{

						entries_exported++;
						worker.ReportProgress((int)((100.0 / count_of_taps) * entries_exported));

						// Checked after each progress report; on cancel the progress is reset to 0
						// and the handler returns at once.
						if (worker.CancellationPending)
						{
							e.Cancel = true;
							worker.ReportProgress(0);
							return;
						}

						long game_id_in = (long)dr["game_id"];
						string game_path_in = (string)dr["game_path"];
						string game_title_in = (string)dr["game_title"];
						string game_year_in = (string)dr["game_year"];
						string game_publisher_in = (string)dr["game_publisher"];
						string game_loader_in = (string)dr["game_loader"];
						long tape_index_in = (long)dr["tape_index"];
						long side_index_in = (long)dr["side_index"];
						string sha256_in = (string)dr["sha256"];
						string side_postfix_in = (string)dr["side_postfix"];
						string side_postfix_out;
						long counter_media_per_game = 0;
						long counter_sides_per_game = 0;
						string source_basepath;
						string final_dest_path_full;

						// Takes the text between the last '[' and the final character: "Some Game
						// [1234]" has '[' at 10 and length 16, so Substring(11, 4) gives "1234".
						string game_uid = game_path_in.Substring(game_path_in.LastIndexOf("[") + 1, game_path_in.Length - game_path_in.LastIndexOf("[") - 2);

						using (SQLiteConnection connection2 = new SQLiteConnection(db))
						{
							connection2.Open();                                                      //Open connection
							
							// A non-zero count means the game has a second tape, which decides
							// whether "Tape n" appears in the name.
							using (SQLiteCommand command2 = new SQLiteCommand(String.Format("SELECT COUNT(*) FROM taps WHERE game_id='{0}' AND tape_index='2'", game_id_in), connection2))
							{
								counter_media_per_game = (long)command2.ExecuteScalar();
							}
						}
						using (SQLiteConnection connection2 = new SQLiteConnection(db))
						{
							connection2.Open();                                                      //Open connection
							// Counts the rows of this game with a tape number other than 0; more
							// than one means the side is named.
							using (SQLiteCommand command2 = new SQLiteCommand(String.Format("SELECT COUNT(*) FROM taps WHERE game_id='{0}' AND tape_index!='0'", game_id_in), connection2))
							{
								counter_sides_per_game = (long)command2.ExecuteScalar();
							}
						}


						// The stored postfix only acts as a flag here. Two tapes, tape 1 side 2:
						// "Tape 1 Side 2". One tape with two sides: "" plus " Side 2", trimmed to
						// "Side 2". An empty stored postfix stays empty.
						if (side_postfix_in != "")
						{
							if (counter_media_per_game > 0)
							{ 
								side_postfix_out = "Tape " + tape_index_in;
							}
							else
							{
								side_postfix_out = "";
							}
							if (tape_index_in > 0 && counter_sides_per_game > 1)
							{
								side_postfix_out = (side_postfix_out + " Side " + side_index_in).TrimStart();
							}
						}
						else
						{
							side_postfix_out = side_postfix_in;
						}

						output_str = format;

						// The placeholder values are cleaned, but the format string itself is not,
						// so backslashes in it can produce subfolders under the target.
						output_str = output_str.Replace("%1", remove_illegals_from_string(game_title_in));
						output_str = output_str.Replace("%2", remove_illegals_from_string(game_year_in));
						output_str = output_str.Replace("%3", remove_illegals_from_string(game_publisher_in));
						output_str = output_str.Replace("%4", remove_illegals_from_string(side_postfix_out));
						output_str = output_str.Replace("%5", remove_illegals_from_string(game_loader_in));
						output_str = output_str.Replace("%6", remove_illegals_from_string(game_uid));
						// Removes spaces left at the end when the last placeholders were empty,
						// before the extension is added.
						output_str = output_str.TrimEnd(' ');
						output_str = output_str + ".tap";

						if (keep_spaces==false)
						{
							// Applies to the whole relative path built from the format, including
							// any folder parts.
							output_str = output_str.Replace(" ", "_");
						}

						// Reassigns the shared variables, so only the first row actually changes
						// them.
						if (baseSource.EndsWith(@"\")==false)
						{
							baseSource = baseSource + @"\";
						}

						if (baseTarget.EndsWith(@"\")==false)
						{
							baseTarget = baseTarget + @"\";
						}

						
						final_dest_path_full = baseTarget + output_str;
						// game_path is relative to the source base; a missing folder makes
						// GetFiles throw, which ends the handler and surfaces as the worker's
						// completion error.
						string[] candidate_taps = Directory.GetFiles(baseSource + game_path_in + @"\", "*.tap");
						for (UInt32 j = 0; j < candidate_taps.Count(); j++)
						{
							// Base path without extension, so the matching .idx file beside it can
							// be found and copied under the same new name.
							source_basepath = candidate_taps[j].Substring(0, candidate_taps[j].Length - (".tap").Length); //remove extension
							
							if (sha256_in == NOVA.MainWindow.generate_sha256(candidate_taps[j]))
							{
								// Needed when the format contains folder parts that do not exist
								// yet.
								if (Directory.Exists(Path.GetDirectoryName(final_dest_path_full)) == false)
								{
									Directory.CreateDirectory(Path.GetDirectoryName(final_dest_path_full));
								}


								if (File.Exists(final_dest_path_full)==true)
								{
									// if the filename exists, append a number until a free name is found
									int append_number = 1;
									string separated_final_fullpath;
									// Tries "Name_a1.tap", then "Name_a2.tap" and so on until one
									// does not exist.
									while (true)
									{
										separated_final_fullpath = final_dest_path_full.Substring(0, final_dest_path_full.Length - ".tap".Length);
										separated_final_fullpath = separated_final_fullpath + "_a" + append_number;

										if (File.Exists(separated_final_fullpath + ".tap") == false)
										{
											break;
										}

										append_number = append_number + 1;
									}


									File.Copy(source_basepath + ".tap", separated_final_fullpath + ".tap");
									if (File.Exists(source_basepath + ".idx") == true)
									{
										File.Copy(source_basepath + ".idx", separated_final_fullpath + ".idx");
									}

									// Stops scanning after the first file with a matching hash, so
									// each row is exported at most once.
									break;

								}

								// No name clash: the tap and its optional .idx are copied under
								// the formatted name.
								string separated_final_fullpath_only = final_dest_path_full.Substring(0, final_dest_path_full.Length - ".tap".Length);

								File.Copy(source_basepath + ".tap", separated_final_fullpath_only + ".tap");
								if (File.Exists(source_basepath + ".idx") == true)
								{
									File.Copy(source_basepath + ".idx", separated_final_fullpath_only + ".idx");
								}
								break;
							}
						}
					}
				}
			}
		}
	}
}
