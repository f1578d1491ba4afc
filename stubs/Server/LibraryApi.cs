// Replacement for the app's backend (not the program): the DDP TV and nutrition lists, searches, likes and PDFs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenveTro.Server
{
    public partial class Store
    {
        // Nutrition items each user liked.
        public ConcurrentDictionary<int, HashSet<int>> NutritionLikes { get; } = new ConcurrentDictionary<int, HashSet<int>>();

        public bool Likes(User user, int id)
        {
            var set = NutritionLikes.GetOrAdd(user.Id, _ => new HashSet<int>());
            lock (set) return set.Contains(id);
        }
    }

    public static class LibraryApi
    {
        // Items without a tag are listed under this one.
        const string DefaultTag = "Latest";

        static bool CanSee(Access a, string role) => role switch
        {
            "Admin" => true,
            "Subscriber" => a.SubsCanSee,
            "Trial" => a.TrialCanSee,
            _ => a.ExpCanSee
        };

        static bool Matches(Video v, string text) =>
            text.Length > 0 && (v.Title?.Contains(text, StringComparison.OrdinalIgnoreCase) == true || v.Description?.Contains(text, StringComparison.OrdinalIgnoreCase) == true);

        // The items by tag, tags in the order they first appear (newest items first).
        static List<T> ByTag<TItem, T>(IEnumerable<TItem> items, Func<TagInfo, List<TItem>, T> make) where TItem : Video
        {
            var list = items.OrderByDescending(v => v.CreatedOn).ToList();
            var tags = list.SelectMany(v => v.Tags.Count == 0 ? new List<string> { DefaultTag } : v.Tags).Distinct().ToList();
            return tags.Select((t, i) => make(new TagInfo(i + 1, t), list.Where(v => v.Tags.Contains(t) || (v.Tags.Count == 0 && t == DefaultTag)).ToList())).ToList();
        }

        record TagInfo(int Id, string Name);

        public static object Nutrition(NutritionItem n, User user, Store store) => new
        {
            n.Id, NutritionType = n.Type == "Recipe" ? 1 : n.Type == "Pdf" ? 2 : 0, n.Title, n.Description, n.ImageUrl, n.Duration,
            IsFavorite = user.FavoriteNutrition.Contains(n.Id), IsLiked = store.Likes(user, n.Id), n.VideoUrl, MobileVideoUrl = n.MobileVideoUrl ?? n.VideoUrl,
            n.LowVideoUrl, DownloadUrl = n.VideoUrl, n.InstructionsUrl, n.NutritionUrl, n.PdfUrl,
            n.SubsCanSee, n.SubsCanWatch, n.ExpCanSee, n.ExpCanWatch, n.TrialCanSee, n.TrialCanWatch
        };

        public static void Map(WebApplication app, Func<HttpRequest, string> token)
        {
            User Auth(HttpRequest r, Store s) => s.UserByToken(token(r));

            app.MapGet("/api/ddptv", (HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                var role = user.RoleType(DateTime.UtcNow);
                return Results.Ok(new
                {
                    CategorizedVideos = ByTag(store.DdpTv.Where(v => CanSee(v, role)), (t, vs) => new { Tag = t, Videos = vs.Select(v => ContentApi.VideoResult(v, user)).ToList() })
                });
            });

            app.MapGet("/api/ddptv/search", (string text, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                var role = user.RoleType(DateTime.UtcNow);
                text = text?.Trim() ?? "";
                return Results.Ok(store.DdpTv.Where(v => CanSee(v, role) && Matches(v, text)).OrderByDescending(v => v.CreatedOn).Select(v => ContentApi.VideoResult(v, user)).ToList());
            });

            app.MapGet("/api/nutrition", (HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                var role = user.RoleType(DateTime.UtcNow);
                var items = store.Nutrition.Where(n => CanSee(n, role)).ToList();
                return Results.Ok(new
                {
                    CategorizedVideos = ByTag(items, (t, ns) => new { Tag = t, Nutritions = ns.Select(n => Nutrition(n, user, store)).ToList() }),
                    Favorites = items.Where(n => user.FavoriteNutrition.Contains(n.Id)).Select(n => Nutrition(n, user, store)).ToList()
                });
            });

            app.MapGet("/api/nutrition/search", (string text, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                var role = user.RoleType(DateTime.UtcNow);
                text = text?.Trim() ?? "";
                return Results.Ok(store.Nutrition.Where(n => CanSee(n, role) && Matches(n, text)).OrderByDescending(n => n.CreatedOn).Select(n => Nutrition(n, user, store)).ToList());
            });

            app.MapPost("/api/nutrition/{id:int}/like", (int id, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                if (store.Nutrition.All(x => x.Id != id)) return Results.NotFound(new { Reason = "No such item." });
                var set = store.NutritionLikes.GetOrAdd(user.Id, _ => new HashSet<int>());
                lock (set) if (!set.Remove(id)) set.Add(id);
                return Results.Ok(new { IsFavorite = user.FavoriteNutrition.Contains(id), IsLiked = store.Likes(user, id) });
            });

            // A PDF item's document: one page with its title and description.
            app.MapGet("/api/nutrition/{id:int}/pdf", (int id, HttpRequest request, Store store) =>
            {
                var user = Auth(request, store);
                if (user == null) return Results.Unauthorized();
                var n = store.Nutrition.FirstOrDefault(x => x.Id == id && x.Type == "Pdf");
                if (n == null) return Results.NotFound(new { Reason = "No such document." });
                if (!n.CanWatch(user.RoleType(DateTime.UtcNow))) return Results.Json(new { Reason = "This content is not available to your subscription." }, statusCode: 403);
                return Results.Bytes(Pdf(n.Title, n.Description), "application/pdf");
            });
        }

        static byte[] Pdf(params string[] lines)
        {
            string Esc(string t) => (t ?? "").Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            var text = "BT /F1 18 Tf 72 720 Td 24 TL " + string.Concat(lines.Where(l => l != null).Select(l => "(" + Esc(l) + ") ' ")) + "ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + Encoding.ASCII.GetByteCount(text) + " >>\nstream\n" + text + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = Encoding.ASCII.GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (var o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
