/*
 * Rewrites text by replacing each character whose code is 128 to 255 with a replacement string
 * from a shared static table, and passes file names to one of several cleaning algorithms chosen
 * by index. CreateKeys fills the table once, on first use, and FilterString and FilterTitle call
 * it before they read the table. The cleaning side is a lazily created single instance whose
 * constructor builds a fixed list of five algorithm objects. CleanName looks one up by position
 * and delegates to it, and Dispose passes disposal on to each of them.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using ObvaTo.NameCleanerAlgos;

namespace ObvaTo {
	public class NameCleaner {
		
		public static void CreateKeys ()
		{
			// The table is built only on the first call; later calls find it non-null and return
			// at once.
			if (private_keys == null) {
				private_keys = new System.Collections.Generic.Dictionary<int, string>();
				private_keys.Add (192, "A");
				private_keys.Add (193, "A");
				private_keys.Add (194, "A");
				private_keys.Add (195, "A");
				private_keys.Add (196, "A");
				private_keys.Add (197, "A");
				private_keys.Add (198, "AE");
				private_keys.Add (199, "C");
				private_keys.Add (200, "E");
				private_keys.Add (201, "E");
				private_keys.Add (202, "E");
				private_keys.Add (203, "E");
				private_keys.Add (204, "I");
				private_keys.Add (205, "I");
				private_keys.Add (206, "I");
				private_keys.Add (207, "I");
				private_keys.Add (208, "D");
				private_keys.Add (209, "N");
				private_keys.Add (210, "O");
				private_keys.Add (211, "O");
				private_keys.Add (212, "O");
				private_keys.Add (213, "O");
				private_keys.Add (214, "O");
				private_keys.Add (215, "x");
				private_keys.Add (216, "O");
				private_keys.Add (217, "U");
				private_keys.Add (218, "U");
				private_keys.Add (219, "U");
				private_keys.Add (220, "U");
				private_keys.Add (221, "Y");
				private_keys.Add (222, "P");
				private_keys.Add (223, "B");
				private_keys.Add (224, "a");
				private_keys.Add (225, "a");
				private_keys.Add (226, "a");
				private_keys.Add (227, "a");
				private_keys.Add (228, "a");
				private_keys.Add (229, "a");
				private_keys.Add (230, "ae");
				private_keys.Add (231, "c");
				private_keys.Add (232, "e");
				private_keys.Add (233, "e");
				private_keys.Add (234, "e");
				private_keys.Add (235, "e");
				private_keys.Add (236, "i");
				private_keys.Add (237, "i");
				private_keys.Add (238, "i");
				private_keys.Add (239, "i");
				private_keys.Add (240, "o");
				private_keys.Add (241, "n");
				private_keys.Add (242, "o");
				private_keys.Add (243, "o");
				private_keys.Add (244, "o");
				private_keys.Add (245, "o");
				private_keys.Add (246, "o");
				private_keys.Add (247, "/");
				private_keys.Add (248, "o");
				private_keys.Add (249, "u");
				private_keys.Add (250, "u");
				private_keys.Add (251, "u");
				private_keys.Add (252, "u");
				private_keys.Add (253, "y");
				private_keys.Add (254, "p");
				private_keys.Add (255, "y");
				
				// All other values go to "?"
				for (int i = 128; i < 256; i++) {
					if (! private_keys.ContainsKey (i))
						private_keys.Add (i, "?");
				}
			}
		}
		
		public static string FilterTitle (string title)
		{
			CreateKeys ();
			
			// An empty title returns empty, since Substring(0, 1) would throw on it.
			if (title.Length == 0)
				return "";
			// Only the first character is filtered and uppercased, and the rest is kept as given;
			// for example, a first character with code 233 becomes "e" and then "E".
			return FilterString (title.Substring (0, 1)).ToUpper () + title.Substring (1);
		}
		
		public static string FilterString (string title)
		{
			CreateKeys ();
			
			string new_title = "";
			for (int i = 0; i < title.Length; i++) {
				char c = title [i];
				int code = System.Convert.ToInt32 (c);
				
				// Codes below 128 and above 255 are copied unchanged, while one mapped character
				// may add two, as codes 198 and 230 do.
				if (code >= 128 && code <= 255) {
					new_title += private_keys [code];
				} else {
					new_title += c;
				}
			}
			return new_title;
		}
		
		// Private Singleton Constructor
		private NameCleaner ()
		{
			// The order of this list sets the ids that CleanName accepts, 0 to 4.
			algorithms = new ArrayList ();
			
			algorithms.Add (new AtomStopperAlgorithm (false, 0));
			algorithms.Add (new AtomStopperAlgorithm (false, 1));
			algorithms.Add (new AtomStopperAlgorithm (true, 0));
			algorithms.Add (new StringStripperAlgorithm (false));
			algorithms.Add (new StringStripperAlgorithm (true));
		}
		
		public static NameCleaner Instance {
			get {
				if (current_instance == null) {
					current_instance = new NameCleaner ();
				}
				return current_instance;
			}
		}

		public void Dispose()
		{
			foreach (ICleanNameAlgorithm algorithm in algorithms)
				algorithm.Dispose(); 
		}
		
		public int CountAlgorithms {
			get {
				return algorithms.Count;
			}
		}
		
		public string CleanName (string file_name, int algorithm_id, string path)
		{
			// An algorithm_id outside 0 to CountAlgorithms - 1 makes the ArrayList indexer throw
			// ArgumentOutOfRangeException.
			ICleanNameAlgorithm algorithm = algorithms [algorithm_id] as ICleanNameAlgorithm;
			return algorithm.CleanName (file_name, path);
		}
		
		private ArrayList algorithms;
		
		protected  static Dictionary<int, string> private_keys = null;
		private static NameCleaner current_instance;
		
	}
}
