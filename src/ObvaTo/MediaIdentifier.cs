/*
 * Turns a video's file path into a best-matching CResult by cleaning the name, cutting it into
 * many candidate strings and sending each one through QueryString to the data sources. Search
 * applies a size gate, SearchFilename walks the path segments in two passes (plain matching, then
 * AKA matching), SearchFilenameSplitting breaks each segment on brackets and dashes, and
 * SearchFilenamePart applies harsher cleanups until a query returns something. Every query outcome
 * is cached in paired dictionaries, index 0 for plain and 1 for AKA searches, guarded by
 * lock(this), so concurrent callers share results and briefly wait on identical queries. The
 * virtual members return neutral defaults here.
 */
using System;
using System.Collections.Generic;
using Banshee.Collection.Database;
using Hyena;
using Banshee.Collection;
using System.Collections;
using System.Text.RegularExpressions;

namespace ObvaTo
{

    public class MediaIdentifier:Identifier
    {
		/// <summary>
		/// Keys of queries that found nothing, so repeats return null without querying; the bool
		/// value is never read, only membership matters.
		/// </summary>
		protected Dictionary<string, bool>[] unsuccessful_searches;
        /// <summary>
        /// Best CResult per query key; a repeated query gets back the same stored instance.
        /// </summary>
        protected Dictionary<string, CResult>[] successful_searches;
		/// <summary>
		/// Keys of queries currently running, so an identical query elsewhere waits for it before
		/// reading the caches.
		/// </summary>
		protected Dictionary<string, bool>[] searches_in_progress;
		
		public MediaIdentifier():base()
        {
			// QueryString iterates this list; with no sources every query finds nothing and is
			// cached as unsuccessful.
			data_sources=new List<IdentifierDataSource>();
			
			unsuccessful_searches = new Dictionary<string, bool>[2];
			unsuccessful_searches[0]=new Dictionary<string, bool>();
			unsuccessful_searches[1]=new Dictionary<string, bool>();
			
			searches_in_progress = new Dictionary<string, bool>[2];
			searches_in_progress[0]=new Dictionary<string, bool>();
			searches_in_progress[1]=new Dictionary<string, bool>();
			
			successful_searches = new Dictionary<string, CResult>[2];
			successful_searches[0]=new Dictionary<string, CResult>();
			successful_searches[1]=new Dictionary<string, CResult>();
        }
		
		/// <summary>
		/// With the default 0 the size gate in Search can never reject, since it only applies to
		/// sizes that are at least 0.
		/// </summary>
		virtual protected long MinFileSize
        {
            get
            {
                return 0;
            }
        }
		
		public override void AddDataSource(IdentifierDataSource data_source)
        {
        }
		
        /// <summary>
        /// Takes the same lock as QueryString, so it never interleaves with a cache read or write;
        /// a query already running still stores its outcome afterwards.
        /// </summary>
        public void ClearCache()
		{
			lock(this)
			{
		        successful_searches[0].Clear();
		        successful_searches[1].Clear();
				unsuccessful_searches[0].Clear();
				unsuccessful_searches[1].Clear();
				searches_in_progress[0].Clear();
				searches_in_progress[1].Clear();
			}
		}

        /// <summary>
        /// Returns null for null or one-character names; a negative file_size skips the size check
        /// entirely.
        /// </summary>
        public CResult Search(string filename, long file_size)
        {
            if (filename == null || filename.Length<=1)
                return null;

			// Verificamos si se debe de considerar el tamaño del fichero
			bool consider_file_size=true;
			// Looks up the entry assembly's attributes by type name only, reading a bool property
			// by reflection; if several such attributes exist, the last one read decides.
			System.Attribute[] attrs = System.Attribute.GetCustomAttributes(System.Reflection.Assembly.GetEntryAssembly(), false); 
	        foreach (System.Attribute attr in attrs) 
	        { 
				Type type=attr.GetType();
				if (type.Name=="ConsiderFileSizeWhenIdentifyingAttribute")
				{
		        	System.Reflection.PropertyInfo property = type.GetProperty("ConsiderFileSizeWhenIdentifying");
					consider_file_size = (bool)property.GetValue(attr, null);
				}
	        }

			// Devolvemos un fallo si el tamaño del fichero no llega a cierto minimo.
			if (file_size<MinFileSize && file_size>=0)
			{
				// A file below MinFileSize is rejected only while no attribute has turned the size
				// check off.
				if (consider_file_size)
					return null;
			}
			
			// Buscamos con el nombre de fichero formateado
			return SearchFilename(filename);
		}
		
        virtual public object SearchExtendedInformation(object element)
        {
            return element;
        }
		
		virtual public string GetImdb(object result)
		{
			return null;
		}

        virtual public int GetInternalId(object result)
        {
            return 0;
        }
		
		
		virtual public object GetBestResult(object result1, object result2, string filename, string search_string1, string search_string2)
		{
			return result2;
		}
		
		// Fetch the same video identifier with a different database
		virtual public void FetchVideoIdentifier(string filename, DatabaseVideosIdentified video_identified)
		{
		}

		
		
        /// <summary>
        /// The year is taken before any cleanup so it sees the raw name; the regex passes then turn
        /// encoded-byte runs and repeated underscores, equals signs or quotes into dashes (later
        /// split points) and single percent escapes into spaces.
        /// </summary>
        public CResult SearchFilename(string filename)
        {
            // Buscamos el año
            int movie_year = FindYearInFilename(filename);

			// Eliminamos %CP%e89%c3%81...
			filename = Regex.Replace(filename, "%[A-Z0-9]+%[A-Z0-9]+(%[A-Z0-9]+)+", "-");
			// Eliminamos _______
			filename = Regex.Replace(filename, "[_][_][_]*", "-");
			// Eliminamos =======
			filename = Regex.Replace(filename, "[=][=]+", "-");
			// Eliminamos '''''
			filename = Regex.Replace(filename, "['][']+", "-");
            // Eliminamos %f3
            filename = Regex.Replace(filename, "%[a-z0-9A-Z0-9][a-z0-9A-Z0-9]", " ");

            // Only reset once: the second pass runs only when the first left this null.
            CResult result=null;
			// Repetimos la busqueda buscando en las letras originales
			for (int int_counting=0; int_counting<2; int_counting++)
			{
				// Dividimos la pelicula en sus componenetes
				// Buscamos entre trocos del filename
				string[] filename_parts=filename.Split(new char[]{'/', '\\'});
				
				// Every path segment but the last must have more than one word; for "/movies/Big
				// Fish (2003).avi" the empty first segment and "movies" each count as one word and
				// are skipped, so only the file name is searched.
				for (int int_part=0; int_part<filename_parts.Length; int_part++)
				{
					string current_part=filename_parts[int_part];
					if (int_part<filename_parts.Length-1 && CountWords(current_part)<=1)
						continue;
		
					// index_akas is false on the first pass and true on the second.
					CResult temp_result=SearchFilenameSplitting(current_part, movie_year, int_counting==1);
					result=CResult.GetBestResult(result, temp_result, movie_year);
				}
				// Stops after the first pass that yields any result.
				if (result!=null)
				{
					return result;
				}
			}
			// Si no ha encontrado nada no quiere decir que no exista, quiere decir que la busqueda actual no ha sido valida.
			return null;
        }
		
		
		/// <summary>
		/// Counts pieces after splitting, empty ones included, so "" gives 1 and "a  b" gives 3.
		/// </summary>
		public int CountWords(string text)
		{
			string[] words=text.Split(new char[]{' ', '.', ',', '_', '(', '['});
			return words.Length;
		}
		
		
		/// <summary>
		/// Queries the whole text raw and cleaned, then its bracket-separated pieces, and only if
		/// all of that failed, its dash-separated sub-pieces.
		/// </summary>
		public CResult SearchFilenameSplitting(string filename, int movie_year, bool index_akas)
		{
			// Probar con el texto entero
			CResult result=QueryString(filename, movie_year, index_akas, filename);
			CResult temp_result=SearchFilenamePart(filename, movie_year, index_akas, filename);
			result=CResult.GetBestResult(result, temp_result, movie_year);
			
			// Dividimos el texto de distintas maneras, separando por parentesis, barras, ...
			string[] filename_parts=filename.Split(new char[]{'(', ')', '[', ']', '{', '}', '/', '\\', '#'});
			// Keeps pieces of two or more characters containing a letter; "Big Fish (2003)
			// [DVDRip]" yields "Big Fish " and "DVDRip", dropping "2003" and the blank gaps.
			ArrayList revised_filename_parts=new ArrayList();
			for (int int_part=0; int_part<filename_parts.Length; int_part++)
			{
				string part=filename_parts[int_part];
				// Guardamos las partes que son validas
				if (IsValidPart(part))
					revised_filename_parts.Add(part);
			}
			
			// Nothing usable after splitting, so the whole-text result is all there is.
			if (revised_filename_parts.Count==0)
				return result;
		
			// Buscamos cada uno de los trozos
			if (revised_filename_parts.Count>1)
			{
				// Pieces are searched only when there are two or more; a single piece would repeat
				// the whole-text search already done.
				foreach (string part in revised_filename_parts)
				{
					temp_result=SearchFilenamePart(part, movie_year, index_akas, filename);
					result=CResult.GetBestResult(result, temp_result, movie_year);
				}
			}
				
			// The dash stage runs only when every earlier query failed.
			if (result!=null)
				return result;
			
			// Dividimos cada uno de los trozos por guiones para ver si se pueden dividir en mas y buscamos los trozos
			foreach (string part in revised_filename_parts)
			{
				string[] part_dash=part.Split(new char[]{'-'});
				// At least one dash is needed for the piece to split further.
				if (part_dash.Length>=2)
				{
					// Word count of the longest dash piece, used to decide whether lone words are
					// worth a query.
					int max_words=0;
					for (int int_part_dash=0; int_part_dash<part_dash.Length; int_part_dash++)
					{
						max_words=Math.Max(max_words, CountWords(part_dash[int_part_dash]));
					}
				
					for (int int_part_dash=0; int_part_dash<part_dash.Length; int_part_dash++)
					{
						// If some piece has more than two words, one-word pieces are skipped: in
						// "The Big Fish-Burton" max_words is 3, so only "The Big Fish" is
						// searched.
						if (max_words<=2 || CountWords(part_dash[int_part_dash])!=1)
						{
							temp_result=SearchFilenamePart(part_dash[int_part_dash], movie_year, index_akas, filename);
							result=CResult.GetBestResult(result, temp_result, movie_year);
						}
					}
				}
			}
			
			if (result!=null)
				return result;
		
			return null;
		}

        /// <summary>
        /// Uses a minimum cleaned length of 3 characters.
        /// </summary>
        public CResult SearchFilenamePart(string part, int movie_year, bool index_akas, string filename)
        {
            return SearchFilenamePart(part, movie_year, index_akas, 3, filename);
        }
		
		
		/// <summary>
		/// Tries progressively harsher versions of the part and returns the first non-null result:
		/// cleaned as is, trimmed with languages cut, cut before capitalised tails and stripped of
		/// partN/BY/and, digits removed, then with AKAs, short-word removal, word chunking and word
		/// dropping.
		/// </summary>
		public CResult SearchFilenamePart(string part, int movie_year, bool index_akas, int min_length, string filename)
		{
			// Text shorter than min_length after cleaning is never queried.
			string filename_part=CleanFilenamePart(part, false);
			if (filename_part.Length<min_length)
				return null;
		
			// Buscar la cadena tal cual se ha obtenido
			CResult result=QueryString(filename_part, movie_year, index_akas, filename);
			if (result!=null)
				return result;
					
			// Repetimos la busqueda quitando los espacios que sobran del principio y el final y quitando los acentos
			filename_part=CleanFilenamePart(part.Trim(), true);
			if (filename_part.Length<min_length)
				return null;
		
			result=QueryString(filename_part, movie_year, index_akas, filename);
			if (result!=null)
				return result;
			
			// Cortamos Cuando hay palabras con mayusculas
			Match match=Regex.Match(filename_part, @"\s([A-Z][A-Z]([A-Z ])+|[A-Z]+[a-z]+[A-Z]+[a-zA-Z]+|[a-z]+[A-Z]+[a-z]+[a-zA-Z]+)(\s|$)");
			if (match.Success && match.Index>0)
			{
				// Because the match starts at its leading whitespace, this keeps exactly the words
				// before it, here "Big Fish".
				string temp=filename_part.Substring(0, match.Index).Trim();
				match=Regex.Match(temp, @"^[a-zA-Z][a-z']*((\s([a-zA-Z][a-z']*|[0-9]+))+|$)");
				// The cut is kept only when everything before it is plain words (capital or
				// lowercase first letter, then lowercase or apostrophes) or numbers.
				if (match.Success && match.Index==0 && match.Length==temp.Length)
					filename_part=temp;
			}
			// Drops "part" or "parte" tags in any of the listed casings, but only when digits
			// follow directly, as in " Part2".
			filename_part=Regex.Replace(filename_part, "\\s(part|Part|PART|parte|Parte|PARTE)[0-9]+", " ").Trim();

			// Matched on an upper-cased copy so any casing works; "Big Fish by Burton" becomes
			// "Big Fish".
			match=Regex.Match(filename_part.ToUpper(), @"\s(BY)[A-Z0-9 ]+");
			if (match.Success && match.Index>0)
				filename_part=filename_part.Substring(0, match.Index);
			
			// A lone "and" or "&" between words is removed, so "Tom and Jerry" is queried as "Tom
			// Jerry".
			filename_part=Regex.Replace(filename_part, "\\s(and|And|AND|&)\\s", " ");
			
			result=QueryString(filename_part, movie_year, index_akas, filename);
			if (result!=null)
				return result;
			
			
			// Eliminar los numeros del nombre de fichero
			string cleaned_filename_part=Regex.Replace(filename_part, "[0-9]+", " ");
			// Digits are dropped from the query but kept in the comparison string, so results are
			// still judged against the numbered title.
			result=QueryString(cleaned_filename_part, movie_year, index_akas, filename_part, filename);
			if (result!=null)
				return result;
			
			// Buscamos el texto usando AKAS y quitando palabras cortas
			if (index_akas && filename_part.Length>=min_length && CountWords(filename_part)>=2)
			{
				// Removes one- to three-letter words; each match consumes its surrounding spaces,
				// so adjacent short words alternate: "The Man of Steel" becomes "Man Steel",
				// keeping "Man".
				cleaned_filename_part=Regex.Replace(filename_part, "(^|[\\s])([a-zA-Z]|[a-zA-Z][a-zA-Z]|[a-zA-Z][a-zA-Z][a-zA-Z])([\\s]|$)", " ").Trim();
				// Needs strictly more than min_length characters left, otherwise only the
				// word-based searches follow.
				if (cleaned_filename_part.Length>min_length)
				{
					result=QueryString(cleaned_filename_part, movie_year, true, cleaned_filename_part, filename);
		            if (result != null)
					{
						filename_part=cleaned_filename_part;
						return result;
					}
				}
		            
				// Si no lo ha encontrado buscamos palabra por palabra
				cleaned_filename_part=filename_part;
				// The word-based fallbacks all run on the text as it stood before short-word
				// removal.
				result=SearchFilenamePartSplittingWords(cleaned_filename_part, movie_year, filename);
				if (result!=null)
					return result;
		
				// First drops words while keeping small numbers, then again treating numbers as
				// ordinary words; each needs at least two words of three or more characters.
				result=SearchFilenamePartRemovingWords(cleaned_filename_part, movie_year, false, 2, filename, min_length);
				if (result!=null)
					return result;

				result=SearchFilenamePartRemovingWords(cleaned_filename_part, movie_year, true, 2, filename, min_length);
				if (result!=null)
					return result;
			}
		
			return null;
		}
		
		/// <summary>
		/// Blanks words one at a time from the front, then one at a time from the back, querying
		/// each remainder with AKA matching and keeping the best result.
		/// </summary>
		public CResult SearchFilenamePartRemovingWords(string part, int movie_year, bool ignore_numbers, int min_words, string filename, int min_length)
        {
			CResult result=null;
			// Buscamos en las distintas combiaciones
			string[] words=part.Split(' ');
		
			// Counts words blanked by the front pass; the back pass counts down and stops once it
			// has blanked more words than the front pass did.
			int num_words_not_valid=0;
			// Desde el principio, eliminando una palabra
			for (int int_ini_word=0; int_ini_word<words.Length; int_ini_word++)
			{
				// Integers up to 10 stay in place unless ignore_numbers is set.
				if (!IsNumber(words[int_ini_word]) || ignore_numbers)
				{
					words[int_ini_word]="";
					num_words_not_valid++;
				}
				
				// Stops when fewer than min_words words of three or more characters remain; for
				// "Big Fish Movie Night" the front pass queries "Fish Movie Night" and "Movie
				// Night", then stops.
				if (CountWords(words, 3, ignore_numbers)<min_words)
					break;
				
				string current_part=string.Join(" ", words);
				current_part=Regex.Replace(current_part, "[ ]+", " ").Trim();
				if (current_part.Length<min_length)
					continue;
				
				// A remainder is queried only if it is longer than four characters or still has
				// two or more qualifying words.
				if (current_part.Length>4 || CountWords(words, 3, ignore_numbers)>1)
				{
					CResult temp_result=QueryString(current_part, movie_year, true, filename);
					result=CResult.GetBestResult(result, temp_result, movie_year);
				}
			}
			
			// Desde el final, eliminando una palabra
			words=part.Split(' ');
			// For "Big Fish Movie Night" the back pass queries "Big Fish Movie" and "Big Fish",
			// then stops on one word.
			for (int int_ini_word=words.Length-1; int_ini_word>=0; int_ini_word--)
			{
				if (!IsNumber(words[int_ini_word]) || ignore_numbers)
				{
					words[int_ini_word]="";
					num_words_not_valid--;
				}
				
				if (CountWords(words, 3, ignore_numbers)<min_words)
					break;
				
				string current_part=string.Join(" ", words);
				current_part=Regex.Replace(current_part, "[ ]+", " ").Trim();
				
				if (num_words_not_valid<0)
					break;
				
				if (current_part.Length<min_length)
					continue;
				
				if (current_part.Length>4 || CountWords(words, 3, ignore_numbers)>1)
				{
					CResult temp_result=QueryString(current_part, movie_year, true, filename);
					result=CResult.GetBestResult(result, temp_result, movie_year);
				}
			}

			return result;
		}
		
		
		// Volvemos a separar palabra a palabra mirando los espacios
		public CResult SearchFilenamePartSplittingWords(string part, int movie_year, string filename)
		{
	        string current_splitted_filename_part="";
	        string[] words=part.Split(' ');
	        foreach (string word in words)
	        {
				string rest_of_word=word;
				if (rest_of_word.Length<4)
				{
					current_splitted_filename_part+=" "+rest_of_word;
				}
				else
				{
					while(rest_of_word.Length>0)
					{
						current_splitted_filename_part+=" "+rest_of_word.Substring(0, Math.Min(rest_of_word.Length, 4));
						rest_of_word=rest_of_word.Substring(Math.Min(rest_of_word.Length, 4));
					}
				}
	        }
			
			return QueryString(current_splitted_filename_part, movie_year, true, part, filename);
		}

		
        /// <summary>
        /// Counts words of at least min_length characters, skipping integers up to 10 unless
        /// ignore_numbers is set.
        /// </summary>
        public int CountWords(string[] words, int min_length, bool ignore_numbers)
        {
            int int_count=0;
            for (int i=0; i<words.Length; i++)
            {
                if (words[i].Length>=min_length)
                {
					if (!IsNumber(words[i]) || ignore_numbers)
	                    int_count++;
                }
            }
            return int_count;
        }
        
		
        /// <summary>
        /// True only for integers up to 10, negatives included; "11", "2003" and non-numbers give
        /// false.
        /// </summary>
        public bool IsNumber(string text)
        {
            int test_int=0;
            bool success=int.TryParse(text, out test_int);
            if (success && test_int>10)
                return false;
            return success;
        }


		/// <summary>
		/// Compares results against the same string that is searched.
		/// </summary>
		public CResult QueryString(string search_string, int movie_year, bool index_akas, string filename)
        {
			return QueryString(search_string, movie_year, index_akas, search_string, filename);
		}		
		
		/// <summary>
		/// Normalises both strings, builds a cache key, waits briefly on an identical running
		/// query, answers from the caches if possible, and otherwise queries every data source and
		/// caches the best match or the failure.
		/// </summary>
		public CResult QueryString(string search_string, int movie_year, bool index_akas, string string_compare, string filename)
        {
			if (String.IsNullOrEmpty(search_string) || String.IsNullOrEmpty(string_compare))
				return null;
			
            // Separators such as dots, dashes, underscores, brackets and plus signs become spaces,
            // so "Big.Fish" and "Big_Fish" end up sharing the same cache key.
            search_string =Regex.Replace(search_string, @"\\|[/]|\[|\]|\(|\)|\.|\,|-|_|:| |\+", " ");
            string_compare =Regex.Replace(string_compare, @"\\|[/]|\[|\]|\(|\)|\.|\,|-|_|:| |\+", " ");
			// Borramos los espacios que sobran
			search_string=Regex.Replace(search_string, @"[ ]+", " ").Trim();
			string_compare=Regex.Replace(string_compare, @"[ ]+", " ").Trim();
			
			// A string made only of separators is rejected after normalising.
			if (String.IsNullOrEmpty(search_string) || String.IsNullOrEmpty(string_compare))
				return null;
			
			
			// The key joins search and comparison strings, since the same search judged against
			// different titles can pick a different best match.
			string stored_query_string=search_string+"@"+string_compare;
			// Plain and AKA searches are cached apart because AKA selection in GetBestMatch
			// changes the outcome.
			int akas_index=index_akas ? 1 : 0;
			
			// Esperamos a que ninguna otra busqueda entre en conflicto
			// Aunque el mecanismo está protegido para no producir repetición no se puede (o debe) ir siempre, porque se consumiria mucha memoria
			// y solo se debería comprobar cuando se supone que estan buscando lo mismo        
			for (int wait_counter=0; wait_counter<10; wait_counter++)
	        {
				// The lock is held only for the check; sleeping outside it lets the running query
				// store its result.
				lock(this)
				{
					if (!searches_in_progress[akas_index].ContainsKey(stored_query_string))
						break;
				}
				System.Threading.Thread.Sleep(100);
			}
			
			// Comprobar si ya se ha realizado esta busqueda
			lock(this)
			{
				// Cached failures and successes are answered without querying any source.
				if (this.unsuccessful_searches[akas_index].ContainsKey(stored_query_string))
					return null;
					
				if (this.successful_searches[akas_index].ContainsKey(stored_query_string))
					return this.successful_searches[akas_index][stored_query_string];
			
				// Realizar la consulta
				if (!this.searches_in_progress[akas_index].ContainsKey(stored_query_string))
					this.searches_in_progress[akas_index].Add(stored_query_string, true);
			}
			
			// Results from every data source are pooled before one best match is chosen.
			List<CResult> current_results = new List<CResult>();
			try {
				foreach(IdentifierDataSource data_source in data_sources)
				{
					data_source.QueryDataSource(current_results, search_string, filename);
				}
			} catch {
				// A failed query is not marked in progress any longer, so later ones don't wait on it.
				lock(this)
					this.searches_in_progress[akas_index].Remove(stored_query_string);
				// No cache entry is written on failure, so the same query is tried again next
				// time.
				throw;
			}
			
			// The best match is judged against the comparison string, not the searched one.
			CResult best_match_result=GetBestMatch(current_results.ToArray(), string_compare, movie_year, index_akas);
			// Guardar los resultados obtenidos
			lock(this)
			{
				if (stored_query_string!=null && stored_query_string!="")
				{
					if (best_match_result!=null)
					{
						// Another caller may have stored this key meanwhile if its wait ran out,
						// so Add is guarded against a duplicate key.
						if (!this.successful_searches[akas_index].ContainsKey(stored_query_string))
							this.successful_searches[akas_index].Add(stored_query_string, best_match_result);
					}
					else
					{
						if (!this.unsuccessful_searches[akas_index].ContainsKey(stored_query_string))
							this.unsuccessful_searches[akas_index].Add(stored_query_string, true);
					}
					// Clearing the mark releases any caller waiting on this key.
					this.searches_in_progress[akas_index].Remove(stored_query_string);
				}
			}
			return best_match_result;
		}
		
		public static string CutSpecialNames(string text, bool cut_languages)
		{
			return CutSpecialNames(text, cut_languages, false);
		}
		
		/// <summary>
		/// Cuts the title at the first release tag, language, resolution or bracket; a tag at the
		/// very start is stripped first: "Big.Fish.2003.DVDRip.XviD" gives "Big Fish 2003 " and
		/// "DVDRip Big Fish XviD" leaves "Big Fish" with its surrounding spaces.
		/// </summary>
		public static string CutSpecialNames(string text, bool cut_languages, bool is_tv_show)
		{
			// Empty or one-character text is returned unchanged.
			if (text.Length<=1)
				return text;
			
			text=Regex.Replace(text, @"(\.|\,|-|_|:| |\+)", " ").Trim();
			
			// Cortames las palabras sobrantes finales
			string cut_expressions="";
			if (cut_languages)
				cut_expressions="FRENCH|SPANISH|ITALIAN|ENGLISH|GERMAN|FRAN.AIS|DUTCH|SWEDISH|HEBREW|ESPA.OL|";
			cut_expressions+=@"(\s|^|SUB)(ITA|ENG|FRA|HEB|FR|SP)(SUB|\s|$)|(\s|^)(DIR[E]?[C]?[T]?[O]?[R]?[']?[S]?([ ]*CUT)|EXCLUSIVE|EXTENDED|([A-Z]*SPE|EXT|COL|EDI)[^\s]*[\s]+([^\s]*SPE|EXT|COL|EDI))|(\s|^)(BD|BRAY|UNRATED)|AC3[ ]+[0-9][ ]*[0-9]|AC3|720P|1080P|720|1080|B.RAY|BLURAY|BLUE.RAY|BLU.RAY|HDTV|HDRIP|HDDVD|BRRIP|BDRIP|VTS|FULLDVD|H264|X264|DIVX|XVID|DVD.RIP|DVD[A-Z]*|DIVX|DVIX|DSR|DSRIP|DVD|DVDRIP|DVDSCR|DVDSCREENER|BRSCR|SUBTIT|TELESYNC|TELECINE|AAC|BDRIP|HDDVD|VCR|DVX|RERIP|SVCD|PSP|NFOFIX|SCREENER|2CH|DTS+VO|AC3+STFR|HDTV|MULTISUBS|PDTV|(\s|^)(UTORRENT|BITTORRENT|TORRENTZ|INCOMING|EMULE|HR|HD|DC|BD|VF|WS|R3|WWW|NFO|SUBS|R5|PROPER|FS|VO|VOSTFR|CAM|HQ|TS|NTSC|OGG|OGM|DRM|VOB|FHD|HLS|DD|MP3|REPACK|RIP|MULTI)(\s|$)|(\s|^)(AVI|MPEG|MPG|ORIGINAL|MKV)(\s|$)|(\s|^)(TRAILER|TEASER|CUSTOM|DUAL|INTERNAL|VOS[AEIOU]|PROPER|RETAIL|FRAGMENT|UNRATED)(\s|$)|(\s|^)(XXX|KLAXXON|AXXO|STEALTHMASTER|NIKONXP|ROCK&BLUELADYRG|KELTZ|FXG|BINLADEN100|PHRAX|DXO|EKOLB|SAAIS|WOLVISH|WAL|HEADCNA|ZEKTORM|FXM|LARCENY|MOH|GREENBUD1969|WESTY1983|BIGBRO|WESTY1983|IMACRUEL1|KOOKOO|H33T)(\s|$)";
			// Resolutions, disc numbers and "N of M" counters are cut only outside TV shows.
			if (!is_tv_show)
				cut_expressions+=@"|[0-9][0-9][0-9]+X[0-9][0-9][0-9]+|[0-9][0-9][0-9]+P|(CD|DISK|DISC)([ ][0-9]+|[0-9]+)|[1-9][ ]*TEMPO|[0-9]+[\s]*(DE|OF)[\s]*[0-9]+";
			cut_expressions+=@"|\[|\(|\{";
			Match match=Regex.Match(text.ToUpper(), cut_expressions); // [0-9]X[0-9] o [0-9x]P
			if (match.Success)
			{
				if (match.Index>0)
				{
					text=text.Substring(0, match.Index);
				}
				else
				{
					// A match at index 0 or 1 is a leading tag (index 1 covers a space left by a
					// removed tag), so it is removed and matching repeats on the rest.
					while (text.Length>0 && match.Success && match.Index<=1)
					{
						text=text.Substring(match.Index+match.Length);
						match=Regex.Match(text.ToUpper(), cut_expressions);
					}
					// If tags made up nearly all the text, the title is empty.
					if (text.Length<=1)
						return "";
					
					match=Regex.Match(text.ToUpper(), cut_expressions); // [0-9]X[0-9] o [0-9x]P
					if (match.Success && match.Index>0)
						text=text.Substring(0, match.Index);				
				}
			}
			
			return text;
		}
		
		
		public static string CleanNumbers(string text)
		{
			text = ConvertRomanicNumbers(text);
			
			// Eliminar numero unos finales
			text=Regex.Replace(text, @"\s(1|I|01)$", " ");
			text=Regex.Replace(text, @"^(01)\s", "");
			text=Regex.Replace(text, @"\s(01)\s", " ");
			
			return text;
		}
		
#region SearchFilename
        
        /// <summary>
        /// For "Big.Fish.(2003).DVDRip": separators become spaces ("Big Fish 2003 DVDRip"), the tag
        /// cut leaves "Big Fish 2003 ", and the year found in the raw text is cut off, giving "Big
        /// Fish".
        /// </summary>
        public static string CleanFilenamePart(string filename_part, bool cut_languages)
        {

            // Reemplazamos tambien el punto, este siempre se cortará siempre de la peli
            string new_filename_part=Regex.Replace(filename_part, @"(\.|\,|-|_|:| |\[|\]|\(|\)|\+)+", " ");
			
			// Pasamos a romanico los numeros de los finales
			new_filename_part=CleanNumbers(new_filename_part);
			
			// Eliminar strings encodeados %FA %A1 %CA
			new_filename_part = Regex.Replace(new_filename_part, "%[A-Z0-9][A-Z0-9]", " ");
			
			if (new_filename_part.Length<=1)
				return new_filename_part;
			
			// Eliminamos de la titulacion expresiones sobrantes
			new_filename_part=CutSpecialNames(new_filename_part, cut_languages);

			// Eliminar el año
			int int_year=FindYearInFilename(filename_part);
			// The year is looked up in the raw part, so years outside 1900–2019 stay in the text.
			if (int_year>0)
			{
				new_filename_part=RemoveYear(new_filename_part, true);
			}
		
			if (new_filename_part.Length<=1)
				return new_filename_part;
			
			new_filename_part=Regex.Replace(new_filename_part, @"\s(\s)*", " ");
			return new_filename_part.Trim();
		}
		
		/// <summary>
		/// Checks only the first 19xx/20xx match; if valid and not at the start,
		/// delete_end_of_string cuts from it onward, otherwise every copy of that year is removed,
		/// e.g. "2001 A Space Odyssey" gives " A Space Odyssey".
		/// </summary>
		public static string RemoveYear(string xText, bool delete_end_of_string)
        {
            string text=xText.Trim();
            Match match=Regex.Match(text, @"(19|20)[0-9][0-9]");
            if (match.Success)
            {
				int year=Int32.Parse(text.Substring(match.Index, 4));
                if (year>=1900 && year<2020) // Permitimos la primera posicion
                {
					if (match.Index>0)
					{
						if (delete_end_of_string)
							return text.Substring(0, match.Index).Trim();
					}
					return text.Replace(match.Value, "");
                }
            }
            return text;
        }
		
		public static string ConvertRomanicNumbers(string name)
		{
			string[] serial_numbers={"I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX"};
			for (int int_serial_number=0; int_serial_number<9; int_serial_number++)
            {
				// Matching is case-sensitive and each numeral must stand alone: "Rocky II" becomes
				// "Rocky 2", while "ii" is left alone.
				name=Regex.Replace(name, @"(\s|\.|_|^)("+serial_numbers[int_serial_number]+@")($|\s)", " "+(int_serial_number+1)+" ");
			}
			return name.Trim();
		}
		
		
		// Meter en una lista los trozos a los lados de los nombres ([], (), {})
		public bool IsValidPart(string part)
		{
            // A part counts only with two or more characters and at least one ASCII letter.
            if (part.Length>=2)
            {
				Match match=Regex.Match(part, @"[a-zA-Z]");
				return match.Success;
			}
			return false;
		}
		
		/// <summary>
		/// Returns the first 19xx/20xx number if it lies in 1900–2019, otherwise 0; in "Blade
		/// Runner 2049" the first match is 2049, so the result is 0.
		/// </summary>
		public static int FindYearInFilename(string filename)
		{			
			// Eliminamos %f3 y similares
            filename = Regex.Replace(filename, "%[a-z0-9A-Z0-9][a-z0-9A-Z0-9]", " ");
			filename.Trim();
           	
			Match match=Regex.Match(filename, @"(19|20)[0-9][0-9]");
            if (match.Success && match.Index>=0)
            {
				int year=Int32.Parse(filename.Substring(match.Index, 4));
                if (year>=1900 && year<2020)
                    return year;
            }
            return 0;
		}
		
#endregion
		
        virtual public object CreateDatabaseObjectFromResult(CResult result)
        {
            return null;
        }

        /// <summary>
        /// Sets AKA choice, year and search string on each candidate in place, then folds them with
        /// CResult.GetBestResult; an empty array gives null.
        /// </summary>
        public CResult GetBestMatch(CResult[] results, string movie, int movie_year, bool index_akas)
        {
            CResult ret = null;
            foreach (CResult film in results)
            {
                film.SelectBestAka(movie, index_akas);
				film.year=FilmInfoUtilities.GetYearFromString(film.released);
				film.search_string=movie;
                ret=CResult.GetBestResult(ret, film, movie_year);
            }
            return ret;
        }

	}
}
