// Stand-in for the online story service: stories, their items and media kept in memory, with upload addresses on this
// server itself. Every request but the health check, the uploads and the downloads needs an Authorization header.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Servers
{
    public static class StoryServer
    {
        private sealed class Media
        {
            public string Id, Mid, Mime;
            public long Size;
            public JsonNode Resolution;
            public byte[] Data;
        }

        private sealed class Item
        {
            public string Id, Iid;
            public long Time;
            public List<Media> Media = new List<Media>();
        }

        private sealed class Story
        {
            public string Id, Sid, Caption, Private = "no", LanguageCode, Hero;
            public DateTime Created = DateTime.UtcNow, StatusTime = DateTime.UtcNow;
            public List<Item> Items = new List<Item>();
        }

        private static readonly object Lock = new object();
        private static readonly List<Story> Stories = new List<Story>();

        public static void Map(WebApplication app)
        {
            app.MapGet("/api/health", () => Results.Json(new Dictionary<string, string> { { "status", "ok" } }));

            app.MapPost("/api/story", async (HttpContext c) =>
            {
                var denied = Authorized(c);
                if (denied != null)
                    return denied;
                var body = await Body(c);
                var story = new Story { Id = NewId() };
                Update(story, body);
                lock (Lock) Stories.Add(story);
                return Results.Json(StoryJson(c, story));
            });
            app.MapGet("/api/story", (HttpContext c) =>
            {
                lock (Lock) return Authorized(c) ?? Results.Json(Stories.Select(s => StoryJson(c, s)).ToList());
            });
            app.MapGet("/api/story/{id}", (HttpContext c, string id) => WithStory(c, id, s => Results.Json(StoryJson(c, s))));
            app.MapPut("/api/story/{id}", async (HttpContext c, string id) =>
            {
                var body = await Body(c);
                return WithStory(c, id, s => { Update(s, body); return Results.Ok(); });
            });
            app.MapDelete("/api/story/{id}", (HttpContext c, string id) => WithStory(c, id, s => { Stories.Remove(s); return Results.Ok(); }));

            app.MapPost("/api/story/{id}/item", async (HttpContext c, string id) =>
            {
                var body = await Body(c);
                return WithStory(c, id, s =>
                {
                    var added = body.AsArray().Select(n => new Item { Id = NewId(), Iid = (string)n["iid"], Time = (long?)n["time"] ?? 0 }).ToList();
                    s.Items.AddRange(added);
                    return Results.Json(added.Select(i => ItemJson(c, i)).ToList());
                });
            });
            app.MapPost("/api/story/{id}/item/{item}/media", async (HttpContext c, string id, string item) =>
            {
                var body = await Body(c);
                return WithItem(c, id, item, (s, i) =>
                {
                    var media = new Media
                    {
                        Id = NewId(), Mid = (string)body["mid"], Mime = (string)body["mime"], Size = (long?)body["size"] ?? 0,
                        Resolution = body["res"] == null ? null : body["res"].DeepClone(),
                    };
                    i.Media.Add(media);
                    return Results.Json(new[] { MediaJson(c, media) });
                });
            });
            app.MapGet("/api/story/{id}/item/{item}/media/{media}/upload", (HttpContext c, string id, string item, string media) =>
                WithItem(c, id, item, (s, i) =>
                {
                    var found = i.Media.FirstOrDefault(m => m.Id == media);
                    return found == null ? Results.NotFound() : Results.Json(MediaJson(c, found));
                }));

            app.MapPut("/upload/{media}", async (HttpContext c, string media) =>
            {
                var data = new MemoryStream();
                await c.Request.Body.CopyToAsync(data);
                lock (Lock)
                {
                    var found = Stories.SelectMany(s => s.Items).SelectMany(i => i.Media).FirstOrDefault(m => m.Id == media);
                    if (found == null)
                        return Results.NotFound();
                    found.Data = data.ToArray();
                    return Results.Ok();
                }
            });
            app.MapGet("/media/{media}", (string media) =>
            {
                lock (Lock)
                {
                    var found = Stories.SelectMany(s => s.Items).SelectMany(i => i.Media).FirstOrDefault(m => m.Id == media && m.Data != null);
                    return found == null ? Results.NotFound() : Results.Bytes(found.Data, found.Mime ?? "application/octet-stream");
                }
            });
        }

        private static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        private static async Task<JsonNode> Body(HttpContext c)
        {
            using (var reader = new StreamReader(c.Request.Body))
            {
                string text = await reader.ReadToEndAsync();
                return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text);
            }
        }

        private static IResult Authorized(HttpContext c)
        {
            return c.Request.Headers.ContainsKey("Authorization") ? null : Results.Unauthorized();
        }

        /// <summary>The story by its server id, or by its client id with ?sid=true.</summary>
        private static IResult WithStory(HttpContext c, string id, Func<Story, IResult> action)
        {
            var denied = Authorized(c);
            if (denied != null)
                return denied;
            bool bySid = c.Request.Query["sid"] == "true";
            lock (Lock)
            {
                var story = Stories.FirstOrDefault(s => (bySid ? s.Sid : s.Id) == id);
                return story == null ? Results.NotFound() : action(story);
            }
        }

        private static IResult WithItem(HttpContext c, string id, string item, Func<Story, Item, IResult> action)
        {
            return WithStory(c, id, s =>
            {
                var found = s.Items.FirstOrDefault(i => i.Id == item);
                return found == null ? Results.NotFound() : action(s, found);
            });
        }

        private static void Update(Story story, JsonNode body)
        {
            story.Sid = (string)body["sid"] ?? story.Sid;
            story.Caption = (string)body["caption"] ?? story.Caption;
            story.Private = (string)body["private"] ?? story.Private;
            story.LanguageCode = (string)body["languagecode"] ?? story.LanguageCode;
            story.Hero = (string)body["hero"] ?? story.Hero;
            story.StatusTime = DateTime.UtcNow;
        }

        private static string Root(HttpContext c)
        {
            return c.Request.Scheme + "://" + c.Request.Host;
        }

        private static Dictionary<string, object> MediaJson(HttpContext c, Media m)
        {
            return new Dictionary<string, object>
            {
                { "_id", m.Id }, { "mid", m.Mid }, { "mime", m.Mime }, { "size", m.Size }, { "res", m.Resolution },
                { "upload", Root(c) + "/upload/" + m.Id },
                { "source", m.Data == null ? null : Root(c) + "/media/" + m.Id },
            };
        }

        private static Dictionary<string, object> ItemJson(HttpContext c, Item i)
        {
            return new Dictionary<string, object>
            {
                { "_id", i.Id }, { "iid", i.Iid }, { "time", i.Time },
                { "media", i.Media.Select(m => MediaJson(c, m)).ToList() },
                { "uploaded", i.Media.Where(m => m.Data != null).Select(m => m.Mid).ToList() },
            };
        }

        /// <summary>A story is uploading while any of its media has no data yet.</summary>
        private static Dictionary<string, object> StoryJson(HttpContext c, Story s)
        {
            bool uploading = s.Items.SelectMany(i => i.Media).Any(m => m.Data == null);
            return new Dictionary<string, object>
            {
                { "_id", s.Id }, { "sid", s.Sid }, { "caption", s.Caption }, { "private", s.Private },
                { "languagecode", s.LanguageCode }, { "hero", s.Hero },
                { "url", Root(c) + "/stories/" + s.Id }, { "shorturl", Root(c) + "/s/" + s.Id },
                { "cre", s.Created.ToString("o") }, { "statustime", s.StatusTime.ToString("o") },
                { "status", uploading ? "uploading" : "ok" },
                { "items", s.Items.Select(i => ItemJson(c, i)).ToList() },
            };
        }
    }
}
