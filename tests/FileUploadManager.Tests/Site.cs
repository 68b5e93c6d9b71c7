/*
 * Starts the site once for the test collection by running start.sh with a fresh SITE folder and
 * fixed ports. It then waits for the "Site: " line that gives the base address. Tests share one
 * HttpClient with a cookie jar, so session state carries from request to request. Page parses each
 * response's input fields so that Click can post them back with a button added, much as a browser
 * does. Other helpers read the disk and the database directly. Dispose kills the process tree and
 * deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Xunit;

namespace FileUploadManager.Tests;

/// <summary>
/// Binds the name "site" to one Site fixture for both test classes.
/// </summary>
[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<Site> { }

/// <summary>The site as start.sh starts it, in a fresh folder with a fresh database.</summary>
public sealed class Site : IDisposable
{
    public const string Port = "18089";
    public const int SqlPort = 14339;
    /// <summary>
    /// A new GUID gives each run its own folder, and with it its own database file.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "fums-test-" + Guid.NewGuid().ToString("N"));
    public readonly HttpClient Http;
    readonly Process _process;

    public Site()
    {
        string repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "start.sh"))) repo = Path.GetDirectoryName(repo);
        var start = new ProcessStartInfo("bash", new[] { "start.sh", Port }) { WorkingDirectory = repo, RedirectStandardOutput = true };
        start.Environment["SITE"] = Root;
        start.Environment["SQL_PORT"] = SqlPort.ToString();
        start.Environment["FCGI_PORT"] = "19009";
        _process = Process.Start(start);
        string line;
        // Reads output until the "Site: " line. If the process ends first, line is null and the
        // assert fails.
        while ((line = _process.StandardOutput.ReadLine()) != null && !line.StartsWith("Site: ")) { }
        Assert.NotNull(line);
        // Drains the rest of the output without awaiting it, so the child cannot block on a full
        // pipe.
        _process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        Http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })
        {
            // Substring(6) drops the 6 characters of "Site: ".
            BaseAddress = new Uri(line.Substring(6)),
            Timeout = TimeSpan.FromMinutes(3)
        };
    }

    public string Www(string path) => Path.Combine(Root, "www", path);

    /// <summary>The site's open connections to the SQL Server stand-in.</summary>
    public int SqlConnections() => File.ReadLines("/proc/net/tcp").Skip(1).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        .Count(f => f[3] == "01" && f[2].EndsWith(":" + SqlPort.ToString("X4")));

    /// <summary>
    /// Opens a new connection to fums.db on each call and returns every row as an object array. An
    /// update returns an empty list. Integers come back as long and text as string.
    /// </summary>
    public List<object[]> Sql(string sql, params (string, object)[] parameters)
    {
        using var db = new SqliteConnection("Data Source=" + Path.Combine(Root, "fums.db"));
        db.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
        using var reader = cmd.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    public async Task<Page> Open(string query = "")
    {
        var response = await Http.GetAsync("/" + query);
        // No status check, so a refused page can still be read through Status and Html.
        return new Page(await response.Content.ReadAsStringAsync(), response.StatusCode);
    }

    /// <summary>A postback by a button, with the page's own fields and those given.</summary>
    public async Task<Page> Click(Page page, string button, params (string, string)[] fields)
    {
        // Starts from the page's own fields and adds the button's name, which tells the server
        // which button was pressed.
        var form = new Dictionary<string, string>(page.Fields) { [button] = "x" };
        foreach (var (name, value) in fields)
        {
            // A null value drops a field, as an unticked checkbox would be dropped.
            if (value == null) form.Remove(name);
            else form[name] = value;
        }
        var response = await Http.PostAsync("/default.aspx", new FormUrlEncodedContent(form));
        return new Page(await response.Content.ReadAsStringAsync(), response.StatusCode);
    }

    public async Task<string> Upload(string key, string name, string content)
    {
        // PK goes first, then the file under Filedata with its name. The answer body is the new
        // DNo.
        var form = new MultipartFormDataContent { { new StringContent(key), "PK" } };
        form.Add(new StringContent(content), "Filedata", name);
        return await (await Http.PostAsync("/FUMS/Kernel/upload.ashx", form)).Content.ReadAsStringAsync();
    }

    public async Task<string> Manage(string handler, params (string, string)[] fields)
    {
        // ToDictionary throws on a repeated field name.
        var form = new FormUrlEncodedContent(fields.ToDictionary(f => f.Item1, f => f.Item2));
        return await (await Http.PostAsync("/FUMS/Kernel/" + handler, form)).Content.ReadAsStringAsync();
    }

    /// <summary>listUploaded as "status:name" pairs, sorted.</summary>
    public async Task<string[]> List(string handler, string key)
    {
        string json = await Manage(handler, ("mode", "listUploaded"), ("PK", key));
        // "0" means no rows, so the list is empty.
        if (json == "0") return new string[0];
        return JsonDocument.Parse(json).RootElement.EnumerateArray()
            .Select(f => f.GetProperty("s").GetString() + ":" + f.GetProperty("name").GetString()).OrderBy(s => s).ToArray();
    }

    public void Dispose()
    {
        Http.Dispose();
        // Kill(true) ends the whole tree, including everything start.sh started.
        _process.Kill(true);
        _process.WaitForExit();
        Directory.Delete(Root, true);
    }
}

public class Page
{
    public readonly string Html;
    public readonly HttpStatusCode Status;
    public readonly Dictionary<string, string> Fields = new();

    public Page(string html, HttpStatusCode status)
    {
        Html = html;
        Status = status;
        // Each <input> tag is read through double-quoted attributes only; a missing attribute
        // reads as "".
        foreach (Match m in Regex.Matches(html, "<input ([^>]*)>"))
        {
            string Attr(string a) => WebUtility.HtmlDecode(Regex.Match(m.Value, a + "=\"([^\"]*)\"").Groups[1].Value);
            string type = Attr("type"), name = Attr("name");
            if (name == "") continue;
            if (type == "hidden" || type == "text") Fields[name] = Attr("value");
            // Only a checked checkbox is kept, as "on"; an unchecked one is left out, as a browser
            // leaves it out.
            if (type == "checkbox" && m.Value.Contains("checked")) Fields[name] = "on";
        }
    }

    /// <summary>
    /// Takes the text between the element with that id and the next tag, or "" if there is none.
    /// </summary>
    public string Text(string id) => WebUtility.HtmlDecode(Regex.Match(Html, "id=\"" + id + "\">([^<]*)<").Groups[1].Value);
    public string Key => Text("KeyLabel");
    public string KeyX => Text("KeyXLabel");
}
