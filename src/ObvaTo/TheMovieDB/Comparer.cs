/*
 * Scores a film result by how close its title, or its Aka when that is closer, comes to the
 * cleaned name that was searched for. It also orders DatabaseFilmInfo by that score, highest
 * first.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;

using Hyena;
using Mono.Unix;

using Banshee.Collection.Database;
using Banshee.Collection;

namespace ObvaTo.TheMovieDB
{
    public class Comparer : IComparer {
    
        public int Compare (object x, object y)
        {
            DatabaseFilmInfo film_x = x as DatabaseFilmInfo;
            DatabaseFilmInfo film_y = y as DatabaseFilmInfo;
        
            return Compare(film_x,film_y);
        }

        public static float ScoreOne(FilmInfo film)
        {
            // A nonzero Score counts as already computed; a score of exactly 0 is worked out again
            // on every call.
            if (film.Score != 0)
                return film.Score;
            float title_score = 0.0f, aka_score = 0.0f;
            // A leading "the " is dropped on both sides, and a trailing " 1" only from the
            // searched name, so "the matrix 1" and the title "The Matrix" both compare as
            // "matrix".
            string name = Regex.Replace(film.CleanName.ToLower(),"^the ","");
            name = Regex.Replace(name, " 1$", "");
            string main_name = Regex.Replace(film.Title.ToLower().Trim(),"^the ","");
            title_score = Levenshtein.Ratio(main_name, name);
            if (film.Aka != null) {
                string aka_name = Regex.Replace(film.Aka.ToLower(), "^the ", "");
                aka_score = Levenshtein.Ratio(aka_name, name);
            }
            // The better of the two ratios is cached in Score; on a tie the title's counts.
            float score = (aka_score > title_score ? aka_score : title_score);
            film.Score = score;

            return score;
        }

        //-1: a queda per dalt
        //0 : iguals
        //1 : a queda per baix

        //This compares so the higher come

        int Compare (DatabaseFilmInfo x, DatabaseFilmInfo y)
        {
            // Reads the cached Score without calling ScoreOne, so the films need scoring before
            // they are sorted.
            return Compare (x.Score, y.Score);
        }

        int Compare (float a, float b)
        {
            // Reversed order: the higher score returns -1 and sorts first; for example, 0.9
            // against 0.4 gives -1.
            if (a > b)
                return -1;
            else if (a<b)
                return 1;
            else return 0;
        }
    }
}
