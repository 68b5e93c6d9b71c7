/*
 * Checks the rules the jobs rest on: handler paths that try to leave their folder, keys and DNos
 * of the wrong length, and the answers for empty lists and missing files. It shares the one
 * running site and database with JobTests through the "site" collection.
 */
using System.Net;
using Xunit;

namespace FileUploadManager.Tests;

/// <summary>The rules and error paths that the jobs rest on.</summary>
[Collection("site")]
public class RuleTests
{
    readonly Site _site;

    public RuleTests(Site site)
    {
        _site = site;
    }

    [Fact]
    public async Task ManageHandlers_RefuseNamesOutsideTheirFolder()
    {
        string key = (await _site.Open()).Key;
        // The file sits directly under Uploads, outside Temp and outside any key folder.
        string outside = _site.Www("FUMS/Uploads/outside.txt");
        File.WriteAllText(outside, "keep");
        foreach (string handler in new[] { "manage.ashx", "managex_cs.ashx" })
        {
            // From FUMS/Temp, "../Uploads/outside.txt" would reach the file.
            await _site.Manage(handler, ("mode", "del"), ("PK", key), ("s", "T"), ("name", "../Uploads/outside.txt"));
        }
        await _site.Manage("manage.ashx", ("mode", "del"), ("PK", key), ("s", "R"), ("name", "../outside.txt"));
        await _site.Manage("manage.ashx", ("mode", "del"), ("PK", key), ("s", "trash"), ("name", "../outside.txt"));
        // The key itself tries to climb out of its folder, and the name leads back down to the
        // file.
        await _site.Manage("manage.ashx", ("mode", "del"), ("PK", ".."), ("s", "R"), ("name", "Uploads/outside.txt"));
        // Only the file's survival is checked; the handlers' answers are not.
        Assert.True(File.Exists(outside));
    }

    [Fact]
    public async Task KeysAndNamesMustBeThirtyTwoCharacters()
    {
        // A 3-character key is refused with status 500 and the site's key error message.
        var refused = await _site.Open("?key=abc");
        Assert.Equal(HttpStatusCode.InternalServerError, refused.Status);
        Assert.Contains("工作階段金鑰不正確。", refused.Html);

        var page = await _site.Open();
        string dno = await _site.Upload(page.Key, "a.txt", "a");
        await _site.Click(page, "Save");
        await _site.Manage("manage.ashx", ("mode", "del"), ("PK", page.Key), ("s", "R"), ("name", dno), ("recycle", "1"));
        // Gives the trash row a 5-character key, so clear and restore are tried on a short key.
        _site.Sql("UPDATE fileDetailTrash SET fimPK=@short WHERE fidDNo=@d", ("@short", "short"), ("@d", dno));
        await _site.Manage("manage.ashx", ("mode", "clear"), ("PK", "short"));
        // The 31-character name is one short of a DNo.
        await _site.Manage("manage.ashx", ("mode", "restore"), ("PK", "short"), ("name", dno[..31]));
        // The row is still in the trash, so both the short key and the short name were refused.
        Assert.Equal(new[] { "trash:a.txt" }, await _site.List("manage.ashx", "short"));
    }

    [Fact]
    public async Task EmptyListsAnswerZeroAndMissingFilesNotFound()
    {
        string key = (await _site.Open()).Key;
        // An empty list answers the literal "0", not an empty JSON array.
        Assert.Equal("0", await _site.Manage("manage.ashx", ("mode", "listUploaded"), ("PK", key)));
        Assert.Equal("0", await _site.Manage("managex_cs.ashx", ("mode", "listUploaded"), ("PK", key)));
        foreach (string page in new[] { "file", "filex" })
        {
            foreach (string status in new[] { "R", "T", "trash" })
            {
                // The fresh key stands in for a DNo that no row has, split into 12 and 20
                // characters like a real DNo.
                Assert.Equal("找不到指定的檔案...", await _site.Http.GetStringAsync($"/FUMS/Kernel/{page}/?v={key[..12]}&k={key[12..]}&s={status}"));
            }
        }
    }
}
