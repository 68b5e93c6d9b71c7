/*
 * Drives the site end to end over HTTP, one test per job, the way a browser would reach it. Tests
 * open pages, upload files, press postback buttons, call the manage handlers and download files.
 * Every step goes through the shared Site fixture, whose single cookie-carrying HttpClient and
 * single running site serve the whole collection. Checks read the disk through Www and the
 * database through Sql as well as the handlers' answers. Most tests start from the Saved helper,
 * which leaves a key whose uploads are already saved.
 */
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace FileUploadManager.Tests;

/// <summary>One test a job, through the started site as a browser reaches it.</summary>
[Collection("site")]
public class JobTests
{
    /// <summary>
    /// xUnit passes the same Site instance to every class in the "site" collection, so the site
    /// starts only once and all tests share its files and rows.
    /// </summary>
    readonly Site _site;

    public JobTests(Site site)
    {
        _site = site;
    }

    /// <summary>
    /// Opens a fresh page, uploads each name with the content "content of " plus the name, and
    /// posts Save. It returns the page key and the DNos in upload order, so dnos[i] belongs to
    /// names[i].
    /// </summary>
    async Task<(string Key, string[] DNos)> Saved(params string[] names)
    {
        var page = await _site.Open();
        var dnos = new List<string>();
        foreach (string name in names) dnos.Add(await _site.Upload(page.Key, name, "content of " + name));
        // Requiring OK here makes a failed save stop the test at its setup rather than at a later,
        // less telling list check.
        Assert.Equal("OK", (await _site.Click(page, "Save")).Text("Message"));
        return (page.Key, dnos.ToArray());
    }

    [Fact]
    public async Task Upload_StoresTheFileInTempAndAnswersItsDNo()
    {
        var page = await _site.Open();
        string dno = await _site.Upload(page.Key, "a.txt", "hello");
        // A DNo is expected to be 32 lowercase hex characters, the same shape as a page key.
        Assert.Matches("^[0-9a-f]{32}$", dno);
        // An unsaved upload sits directly under FUMS/Temp, named by its DNo, with no key folder.
        Assert.Equal("hello", File.ReadAllText(_site.Www("FUMS/Temp/" + dno)));
        // The T status marks a row that is still temp.
        Assert.Equal(new[] { "T:a.txt" }, await _site.List("manage.ashx", page.Key));
    }

    [Fact]
    public async Task ListUploaded_ListsTempSavedAndTrashRows()
    {
        var (key, dnos) = await Saved("a.txt", "b.txt");
        await _site.Upload(key, "c.txt", "c");
        // With recycle=1, deleting a saved row moves it to the trash status rather than removing
        // it.
        await _site.Manage("manage.ashx", ("mode", "del"), ("PK", key), ("s", "R"), ("name", dnos[1]), ("recycle", "1"));
        Assert.Equal(new[] { "R:a.txt", "T:c.txt", "trash:b.txt" }, await _site.List("manage.ashx", key));
        // "content of a.txt" is 11 + 5 = 16 characters, so len 16 shows the saved files' sizes are
        // reported.
        Assert.Contains("\"len\":16", await _site.Manage("manage.ashx", ("mode", "listUploaded"), ("PK", key)));
    }

    [Fact]
    public async Task Delete_RemovesTempSavedAndTrashFiles()
    {
        var (key, dnos) = await Saved("a.txt", "b.txt", "c.txt");
        string temp = await _site.Upload(key, "t.txt", "t");
        // Status T deletes from the temp rows, and the file goes from FUMS/Temp.
        await _site.Manage("manage.ashx", ("mode", "del"), ("PK", key), ("s", "T"), ("name", temp));
        Assert.False(File.Exists(_site.Www("FUMS/Temp/" + temp)));
        // A plain delete of a saved row also removes its file from the key's folder.
        await _site.Manage("manage.ashx", ("mode", "del"), ("PK", key), ("s", "R"), ("name", dnos[0]));
        Assert.False(File.Exists(_site.Www($"FUMS/Uploads/{key}/{dnos[0]}")));
        await _site.Manage("manage.ashx", ("mode", "del"), ("PK", key), ("s", "R"), ("name", dnos[1]), ("recycle", "1"));
        // A recycled file stays on disk under the key's folder, because the trash row still names
        // it.
        Assert.True(File.Exists(_site.Www($"FUMS/Uploads/{key}/{dnos[1]}")));
        Assert.Equal(new[] { "R:c.txt", "trash:b.txt" }, await _site.List("manage.ashx", key));
        // Deleting with status trash removes the row and the file for good.
        await _site.Manage("manage.ashx", ("mode", "del"), ("PK", key), ("s", "trash"), ("name", dnos[1]));
        Assert.False(File.Exists(_site.Www($"FUMS/Uploads/{key}/{dnos[1]}")));
        Assert.Equal(new[] { "R:c.txt" }, await _site.List("manage.ashx", key));
    }

    [Fact]
    public async Task RestoreAndClear_EmptyTheTrash()
    {
        var (key, dnos) = await Saved("a.txt", "b.txt");
        // Moves both saved rows to the trash so restore and clear each have a row to act on.
        foreach (string dno in dnos) await _site.Manage("manage.ashx", ("mode", "del"), ("PK", key), ("s", "R"), ("name", dno), ("recycle", "1"));
        // Restore takes no s field, since it acts only on trash rows, and returns a.txt to R.
        await _site.Manage("manage.ashx", ("mode", "restore"), ("PK", key), ("name", dnos[0]));
        Assert.Equal(new[] { "R:a.txt", "trash:b.txt" }, await _site.List("manage.ashx", key));
        // Clear takes only the key and empties all of that key's trash, files included.
        await _site.Manage("manage.ashx", ("mode", "clear"), ("PK", key));
        Assert.Equal(new[] { "R:a.txt" }, await _site.List("manage.ashx", key));
        Assert.False(File.Exists(_site.Www($"FUMS/Uploads/{key}/{dnos[1]}")));
    }

    [Fact]
    public async Task ManageX_WorksOnTheXTables()
    {
        var (key, dnos) = await Saved("a.txt", "b.txt", "c.txt");
        // Opening with ?key= loads the key into the X control, which copies its rows into the X
        // tables (see FileUploadManagerX_LoadKeySaveAndRemoveAllInATransaction). Without this step
        // managex_cs.ashx would find nothing to act on.
        await _site.Open("?key=" + key);
        string temp = await _site.Upload(key, "t.txt", "t");
        await _site.Manage("managex_cs.ashx", ("mode", "del"), ("PK", key), ("s", "T"), ("name", temp));
        await _site.Manage("managex_cs.ashx", ("mode", "del"), ("PK", key), ("s", "R"), ("name", dnos[0]));
        await _site.Manage("managex_cs.ashx", ("mode", "del"), ("PK", key), ("s", "R"), ("name", dnos[1]), ("recycle", "1"));
        Assert.Equal(new[] { "R:c.txt", "trash:b.txt" }, await _site.List("managex_cs.ashx", key));
        // The plain list still shows all three files, so the X handler changed only the X tables.
        Assert.Equal(new[] { "R:a.txt", "R:b.txt", "R:c.txt" }, await _site.List("manage.ashx", key));
        await _site.Manage("managex_cs.ashx", ("mode", "restore"), ("PK", key), ("name", dnos[1]));
        await _site.Manage("managex_cs.ashx", ("mode", "del"), ("PK", key), ("s", "R"), ("name", dnos[2]), ("recycle", "1"));
        await _site.Manage("managex_cs.ashx", ("mode", "clear"), ("PK", key));
        // After b is restored and c is recycled, clear removes c, which leaves only b.
        Assert.Equal(new[] { "R:b.txt" }, await _site.List("managex_cs.ashx", key));
        // Deleting a temp row through the X handler still removes its file from FUMS/Temp.
        Assert.False(File.Exists(_site.Www("FUMS/Temp/" + temp)));
    }

    [Fact]
    public async Task File_DownloadsByStatusAndCountsViews()
    {
        var (key, dnos) = await Saved("report.txt", "old.txt");
        string temp = await _site.Upload(key, "new.txt", "fresh");
        await _site.Manage("manage.ashx", ("mode", "del"), ("PK", key), ("s", "R"), ("name", dnos[1]), ("recycle", "1"));
        // The download URL splits the 32-character DNo into its first 12 characters (v) and the
        // remaining 20 (k). The s field picks the status: R, T or trash.
        var response = await _site.Http.GetAsync($"/FUMS/Kernel/file/?v={dnos[0][..12]}&k={dnos[0][12..]}&s=R");
        Assert.Equal("content of report.txt", await response.Content.ReadAsStringAsync());
        // The header has to carry the uploaded name, not the DNo that names the file on disk.
        Assert.Contains("filename=report.txt", response.Content.Headers.GetValues("content-disposition").Single());
        // Sqlite returns integer columns as long, hence 1L: one download counts one view.
        Assert.Equal(1L, _site.Sql("SELECT fidViewCount FROM fileDetail WHERE fidDNo=@d", ("@d", dnos[0]))[0][0]);
        Assert.Equal("fresh", await _site.Http.GetStringAsync($"/FUMS/Kernel/file/?v={temp[..12]}&k={temp[12..]}&s=T"));
        Assert.Equal("content of old.txt", await _site.Http.GetStringAsync($"/FUMS/Kernel/file/?v={dnos[1][..12]}&k={dnos[1][12..]}&s=trash"));
        // A trash download counts its view in fileDetailTrash, the table that holds the row.
        Assert.Equal(1L, _site.Sql("SELECT fidViewCount FROM fileDetailTrash WHERE fidDNo=@d", ("@d", dnos[1]))[0][0]);
    }

    [Fact]
    public async Task FileX_DownloadsFromTheXTables()
    {
        var (key, dnos) = await Saved("report.txt");
        // Loads the key into the X tables before filex is asked for the file.
        await _site.Open("?key=" + key);
        var response = await _site.Http.GetAsync($"/FUMS/Kernel/filex/?v={dnos[0][..12]}&k={dnos[0][12..]}&s=R");
        Assert.Equal("content of report.txt", await response.Content.ReadAsStringAsync());
        Assert.Contains("filename=report.txt", response.Content.Headers.GetValues("content-disposition").Single());
        // The view is counted in the plain fileDetail table, not in an X table.
        Assert.Equal(1L, _site.Sql("SELECT fidViewCount FROM fileDetail WHERE fidDNo=@d", ("@d", dnos[0]))[0][0]);
    }

    [Fact]
    public async Task ScriptAndScriptX_FillTheTemplateWithTheControlsSettings()
    {
        var page = await _site.Open();
        foreach (string id in new[] { "Manager", "ManagerX" })
        {
            // Finds each control's script tag by its ?id= query. HtmlDecode turns &amp; back into
            // & so the URL can be requested.
            string src = WebUtility.HtmlDecode(Regex.Match(page.Html, "src=\"([^\"]*\\?id=" + id + "&[^\"]*)\"").Groups[1].Value);
            string script = await _site.Http.GetStringAsync(src);
            Assert.Contains($"id: '{id}'", script);
            Assert.Contains("maxUploadLimit: 5,", script);
            Assert.Contains("removeConfirmText: '是否確定刪除檔案 ?'", script);
            Assert.Contains("enableTrashRecycle: true,", script);
            // root is expected to be absolute, built from the address the site was reached at.
            Assert.Contains($"root: '{_site.Http.BaseAddress}FUMS/Kernel/'", script);
        }
    }

    [Fact]
    public async Task Start_GivesEachPageANewKey()
    {
        var first = await _site.Open();
        var second = await _site.Open();
        Assert.Matches("^[0-9a-f]{32}$", first.Key);
        Assert.NotEqual(first.Key, second.Key);
        // The page also carries the key in the control's hidden field, which uploads and handlers
        // need.
        Assert.Contains("ID='Manager_PK' value='" + first.Key + "'", first.Html);
    }

    [Fact]
    public async Task Save_MovesTempFilesIntoTheKeysFolder()
    {
        var page = await _site.Open();
        string dno = await _site.Upload(page.Key, "a.txt", "a");
        Assert.Equal("OK", (await _site.Click(page, "Save")).Text("Message"));
        Assert.False(File.Exists(_site.Www("FUMS/Temp/" + dno)));
        Assert.Equal("a", File.ReadAllText(_site.Www($"FUMS/Uploads/{page.Key}/{dno}")));
        Assert.Equal(new[] { "R:a.txt" }, await _site.List("manage.ashx", page.Key));
        // The flag comes back as the text "0", not a number, so the expected value is the string
        // "0".
        Assert.Equal("0", _site.Sql("SELECT fimSecureFlag FROM fileMain WHERE fimPK=@k", ("@k", page.Key))[0][0]);
    }

    [Fact]
    public async Task SaveWithData_IsReadBackByFileUploadManagerData()
    {
        var page = await _site.Open();
        var saved = await _site.Click(page, "SaveData", ("Descript", "the descript"), ("Memo", "the memo"),
            ("EnableSecure", "on"), ("SecureID", "user1"), ("SecurePWD", "pass1"));
        Assert.Equal("OK", saved.Text("Message"));
        // Reads the data back through a new page opened on the key, so nothing carries over from
        // the save's postback.
        var loaded = await _site.Click(await _site.Open("?key=" + page.Key), "LoadData");
        Assert.Equal("the descript", loaded.Fields["Descript"]);
        Assert.Equal("the memo", loaded.Fields["Memo"]);
        Assert.Equal("on", loaded.Fields["EnableSecure"]);
        Assert.Equal("user1", loaded.Fields["SecureID"]);
        Assert.Equal("pass1", loaded.Fields["SecurePWD"]);
    }

    [Fact]
    public async Task VerifySecurityInfo_RefusesShortCredentials()
    {
        var page = await _site.Open();
        // "abc" has 3 characters, one short of the ID's lower limit. The message carries the
        // limits 4 and 32.
        var refused = await _site.Click(page, "SaveData", ("EnableSecure", "on"), ("SecureID", "abc"), ("SecurePWD", "pass1"));
        Assert.Contains("4 到 32", refused.Text("Message"));
        // A 3-character password is refused with its own limits, 4 and 128.
        refused = await _site.Click(page, "SaveData", ("EnableSecure", "on"), ("SecureID", "user1"), ("SecurePWD", "abc"));
        Assert.Contains("4 ~ 128", refused.Text("Message"));
        // No fileMain row exists, so neither refused save wrote anything.
        Assert.Empty(_site.Sql("SELECT * FROM fileMain WHERE fimPK=@k", ("@k", page.Key)));
    }

    [Fact]
    public async Task RemoveAll_RemovesTheKeysRowsAndFiles()
    {
        var page = await _site.Open();
        string saved = await _site.Upload(page.Key, "a.txt", "a");
        // Keeps the postback's response as the page so that its fields are posted with the next
        // click.
        page = await _site.Click(page, "Save");
        // This upload stays temp, so RemoveAll has to clear both a saved file and a temp file.
        string temp = await _site.Upload(page.Key, "b.txt", "b");
        Assert.Equal("OK", (await _site.Click(page, "RemoveAll")).Text("Message"));
        Assert.Empty(await _site.List("manage.ashx", page.Key));
        Assert.False(File.Exists(_site.Www("FUMS/Temp/" + temp)));
        Assert.False(File.Exists(_site.Www($"FUMS/Uploads/{page.Key}/{saved}")));
        Assert.Empty(_site.Sql("SELECT * FROM fileMain WHERE fimPK=@k", ("@k", page.Key)));
    }

    [Fact]
    public async Task FileUploadManagerX_LoadKeySaveAndRemoveAllInATransaction()
    {
        var (key, dnos) = await Saved("a.txt");
        var page = await _site.Open("?key=" + key);
        // The X control picks up the key from the query.
        Assert.Equal(key, page.KeyX);
        // Loading copies the key's one saved row into fileDetailX.
        Assert.Single(_site.Sql("SELECT * FROM fileDetailX WHERE fimPK=@k", ("@k", key)));
        string added = await _site.Upload(key, "b.txt", "b");
        // The new upload is still temp under the key; the transaction save moves it into the key's
        // folder.
        Assert.Equal("OK", (await _site.Click(page, "SaveXTransaction")).Text("Message"));
        Assert.Equal(new[] { "R:a.txt", "R:b.txt" }, await _site.List("manage.ashx", key));
        Assert.True(File.Exists(_site.Www($"FUMS/Uploads/{key}/{added}")));
        Assert.Equal("OK", (await _site.Click(page, "RemoveAllXTransaction")).Text("Message"));
        Assert.Empty(await _site.List("manage.ashx", key));
        // RemoveAll in a transaction also deletes the files that were saved before the key was
        // loaded.
        Assert.False(File.Exists(_site.Www($"FUMS/Uploads/{key}/{dnos[0]}")));
    }

    [Fact]
    public async Task FileUploadManagerX_SavesWithAndWithoutData()
    {
        var page = await _site.Open();
        // Uploads under the X control's key, which differs from the plain control's key on a fresh
        // page.
        await _site.Upload(page.KeyX, "a.txt", "a");
        Assert.Equal("OK", (await _site.Click(page, "SaveX")).Text("Message"));
        Assert.Equal(new[] { "R:a.txt" }, await _site.List("managex_cs.ashx", page.KeyX));
        // A save without the caller's transaction gives its own connection back.
        int connections = _site.SqlConnections();
        for (int i = 0; i < 5; i++) Assert.Equal("OK", (await _site.Click(page, "SaveX")).Text("Message"));
        // Counts the site's established connections to the SQL port. Five more saves must not
        // leave the count higher than before.
        Assert.True(_site.SqlConnections() <= connections);
        Assert.Equal("OK", (await _site.Click(page, "SaveXDataTransaction", ("Descript", "in a transaction"))).Text("Message"));
        // The save with data writes fimDescript in the caller's transaction, and the next save
        // overwrites it.
        Assert.Equal("in a transaction", _site.Sql("SELECT fimDescript FROM fileMain WHERE fimPK=@k", ("@k", page.KeyX))[0][0]);
        Assert.Equal("OK", (await _site.Click(page, "SaveXData", ("Descript", "on its own"))).Text("Message"));
        Assert.Equal("on its own", _site.Sql("SELECT fimDescript FROM fileMain WHERE fimPK=@k", ("@k", page.KeyX))[0][0]);
    }

    [Fact]
    public async Task FileUploadedList_ShowsSavedFilesOnlyToTheRightCredentials()
    {
        var page = await _site.Open();
        await _site.Upload(page.Key, "saved.txt", "s");
        // Saves under the ID "User1"; the list below is asked for with "user1".
        page = await _site.Click(page, "SaveData", ("EnableSecure", "on"), ("SecureID", "User1"), ("SecurePWD", "pass1"));
        await _site.Upload(page.Key, "temp.txt", "t");
        // The lower-case ID still shows the saved file, so this test expects the ID match to
        // ignore case.
        var right = await _site.Click(page, "ShowList", ("ListID", "user1"), ("ListPWD", "pass1"));
        Assert.Contains("saved.txt", right.Html);
        Assert.Contains("temp.txt", right.Html);
        // "Pass1" differs from the saved password only in case and hides the saved file, so the
        // password match keeps case.
        var wrong = await _site.Click(page, "ShowList", ("ListID", "user1"), ("ListPWD", "Pass1"));
        Assert.DoesNotContain("saved.txt", wrong.Html);
        // Temp files show whatever the credentials are.
        Assert.Contains("temp.txt", wrong.Html);
    }

    [Fact]
    public async Task Start_RemovesTempFilesOlderThanThreeDays()
    {
        var page = await _site.Open();
        string old = await _site.Upload(page.Key, "old.txt", "old");
        string recent = await _site.Upload(page.Key, "recent.txt", "recent");
        // Backdates only the old row, by four days, in the text format the column is compared in.
        _site.Sql("UPDATE fileDetailTemp SET fidCreateDTime=@t WHERE fidDNo=@d",
            ("@t", DateTime.Now.AddDays(-4).ToString("yyyy-MM-dd HH:mm:ss.fff")), ("@d", old));
        // The check runs once per cache lifetime: a changed web.config starts the application anew.
        File.SetLastWriteTime(_site.Www("web.config"), DateTime.Now);
        await Task.Delay(1000);
        await _site.Open();
        Assert.False(File.Exists(_site.Www("FUMS/Temp/" + old)));
        Assert.True(File.Exists(_site.Www("FUMS/Temp/" + recent)));
        // The old row is gone as well as its file.
        Assert.Equal(new[] { "T:recent.txt" }, await _site.List("manage.ashx", page.Key));
    }

    [Fact]
    public async Task RefreshFile_RemovesFilesThatNoRowNames()
    {
        var (key, dnos) = await Saved("a.txt");
        // The folder now holds a file that no row names.
        File.WriteAllText(_site.Www($"FUMS/Uploads/{key}/stray"), "stray");
        // Opening the page on the key removes the unnamed file and keeps the named one.
        await _site.Open("?key=" + key);
        Assert.False(File.Exists(_site.Www($"FUMS/Uploads/{key}/stray")));
        Assert.True(File.Exists(_site.Www($"FUMS/Uploads/{key}/{dnos[0]}")));
    }
}
