// Stand-in for the geocoding service: reverse geocoding, search and suggestions answered from the gazetteer, in the
// JSON shapes the geocoding client reads. Its clients name fixed hosts; they reach this server through http_proxy.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Servers
{
    /// <summary>One place of the gazetteer.</summary>
    public sealed class Place
    {
        public string Name, City, State, Country;
        public double Latitude, Longitude;
    }

    public static class Gazetteer
    {
        /// <summary>Reads name,city,state,country,latitude,longitude lines after a header line.</summary>
        public static List<Place> Load(string path)
        {
            return File.ReadAllLines(path).Skip(1).Where(l => l.Trim().Length > 0).Select(line =>
            {
                string[] f = line.Split(',');
                return new Place
                {
                    Name = f[0], City = f[1], State = f[2], Country = f[3],
                    Latitude = double.Parse(f[4], CultureInfo.InvariantCulture),
                    Longitude = double.Parse(f[5], CultureInfo.InvariantCulture),
                };
            }).ToList();
        }

        /// <summary>Great-circle distance in meters.</summary>
        public static double Meters(double lat1, double lon1, double lat2, double lon2)
        {
            double r = Math.PI / 180;
            double a = Math.Pow(Math.Sin((lat2 - lat1) * r / 2), 2) + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Pow(Math.Sin((lon2 - lon1) * r / 2), 2);
            return 6371000 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }
    }

    public static class Geocoder
    {
        /// <summary>How far from a place a point still takes its address: the extent of a city.</summary>
        public const double ReachMeters = 50000;

        public static void Map(WebApplication app, List<Place> places)
        {
            app.MapGet("/6.2/reversegeocode.json", (HttpContext context) =>
            {
                string[] prox = context.Request.Query["prox"].ToString().Split(',');
                double latitude = Number(prox[0]), longitude = Number(prox[1]);
                double radius = prox.Length > 2 ? Number(prox[2]) : 0;
                Place nearest = places.OrderBy(p => Gazetteer.Meters(latitude, longitude, p.Latitude, p.Longitude)).FirstOrDefault();
                var results = nearest != null && Gazetteer.Meters(latitude, longitude, nearest.Latitude, nearest.Longitude) <= Math.Max(radius, ReachMeters)
                    ? new[] { nearest } : new Place[0];
                return Results.Json(Response(results));
            });

            app.MapGet("/6.2/search.json", (HttpContext context) =>
            {
                string text = context.Request.Query["searchtext"].ToString();
                var results = places.Where(p => Matches(p.Name, text) || Matches(p.City, text)).ToArray();
                return Results.Json(Response(results));
            });

            app.MapGet("/places/v1/suggest", (HttpContext context) =>
            {
                string text = context.Request.Query["q"].ToString();
                string[] at = context.Request.Query["at"].ToString().Split(',');
                double latitude = at.Length > 1 ? Number(at[0]) : 0, longitude = at.Length > 1 ? Number(at[1]) : 0;
                var names = places.SelectMany(p => new[] { new { Text = p.Name, p.Latitude, p.Longitude }, new { Text = p.City, p.Latitude, p.Longitude } })
                    .Where(n => n.Text.StartsWith(text, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(n => Gazetteer.Meters(latitude, longitude, n.Latitude, n.Longitude))
                    .Select(n => n.Text).Distinct().ToList();
                return Results.Json(new Dictionary<string, object> { { "suggestions", names } });
            });
        }

        private static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        private static bool Matches(string name, string text)
        {
            return text.Length > 0 && name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static object Response(IEnumerable<Place> places)
        {
            // Every result here gets a fixed Relevance of 1.0 and a MatchLevel of place, whereas
            // the geocoding service grades each match and reports the level it matched at.
            var results = places.Select(p => new Dictionary<string, object>
            {
                { "Relevance", 1.0 },
                { "MatchLevel", "place" },
                { "Location", new Dictionary<string, object>
                    {
                        { "Name", p.Name },
                        { "DisplayPosition", new Dictionary<string, object> { { "Latitude", p.Latitude }, { "Longitude", p.Longitude } } },
                        { "Address", new Dictionary<string, object>
                            {
                                { "Label", p.Name + ", " + p.City + ", " + p.Country },
                                { "City", p.City },
                                { "County", p.State },
                                { "Country", p.Country },
                                { "AdditionalData", new[]
                                    {
                                        new Dictionary<string, string> { { "key", "CountryName" }, { "value", p.Country } },
                                        new Dictionary<string, string> { { "key", "StateName" }, { "value", p.State } },
                                    }
                                },
                            }
                        },
                    }
                },
            }).ToList();
            return new Dictionary<string, object>
            {
                { "Response", new Dictionary<string, object>
                    {
                        { "MetaInfo", new Dictionary<string, object> { { "Timestamp", DateTime.UtcNow.ToString("o") } } },
                        { "View", new[] { new Dictionary<string, object> { { "_type", "SearchResultsViewType" }, { "ViewId", 0 }, { "Result", results } } } },
                    }
                },
            };
        }
    }
}
