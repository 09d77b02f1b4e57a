/*
 * Ranks film candidates so the best match comes first, and computes each candidate's match score.
 * ScoreOne sets Score once by fuzzy-matching the cleaned name against the title or the alternate
 * title. The comparer then orders by that Score, descending through the non-generic Compare. Ties
 * go to a candidate whose guessed year matches its release year.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.Collections.Generic;

using Mono.Unix;

using Hyena;
using Hyena.Data.Sqlite;

using Banshee.ServiceStack;
using Banshee.Collection.Database;
using Banshee.Sources;
using Banshee.Base;
using Banshee.Collection;

namespace ObvaTo.IMDB
{
    public class FilmComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            DatabaseFilmInfo x_film = x as DatabaseFilmInfo;
            DatabaseFilmInfo y_film = y as DatabaseFilmInfo;

            // Negating the typed result makes sorts through IComparer put the highest score first.
            return -1 * Compare(x_film, y_film);
        }

        public int Compare(DatabaseFilmInfo x, DatabaseFilmInfo y)
        {
            int result = Comparer.Default.Compare (x.Score, y.Score) ;
            if (result == 0)
            {
                // if equal, prefer the one with the date range hinting
                if (String.IsNullOrEmpty (x.ReleaseDate) || String.IsNullOrEmpty (y.ReleaseDate) ||
                    String.IsNullOrEmpty (x.PossibleDate) || String.IsNullOrEmpty (y.PossibleDate))
                    return result ;
                // Ties shift by 2 toward a film whose PossibleDate equals the first four
                // characters of its ReleaseDate. For example, equal scores with x at "1999" /
                // "1999-05-21" and y not matching give 2 here and -2 from the object overload, so
                // x sorts first. If both match, the +2 and -2 cancel.
                if (x.PossibleDate == x.ReleaseDate.Substring (0, 4))
                    result += 2 ;

                if (y.PossibleDate == y.ReleaseDate.Substring (0, 4))
                    result += -2 ;
            }
            return result ;
        }
     public static float ScoreOne (DatabaseFilmInfo film)
        {
            if (film.Score != 0)
                return film.Score ;

            // A lone candidate gets 5 without storing it. A computed score of 0 is recomputed on
            // every call, since 0 is treated as unscored.
            if (film.Count == 1)
                return 5 ;
            float best_score = 0 ;
            float aka_score = 0 ;

            string clean = Regex.Replace (film.CleanName.ToLower (), "^the ", "") ;
            clean = Regex.Replace (clean, " 1$", "") ;
            string title = Regex.Replace (film.Title.ToLower ().Trim (), "^the ", "") ;

            best_score = Levenshtein.Ratio (title, clean) ;

            if (film.Aka != null)
            {
                string aka = Regex.Replace (film.Aka.ToLower (), "^the ", "") ;
                aka_score = Levenshtein.Ratio (aka, clean) ;
            }
            float outscore = ((aka_score > best_score) ? aka_score : best_score) ;
            film.Score = outscore ;

            return outscore ;
        }
    }
}
