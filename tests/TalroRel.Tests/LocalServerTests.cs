/*
 * Tests LocalServer over real HTTP. Each test gets a fresh temp folder holding a two-file webroot,
 * a port found free just beforehand, and a server on token "token1" that the constructor starts
 * and Dispose stops. Only tests that need rows call MakeSnapshot, so a third test can check the
 * server when the database file is absent. The tests cover content types and JSON output, the
 * refused requests, errors without webroot or snapshot, and Start on a held port.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using Xunit;

namespace TalroRel.Tests;

/// <summary>
/// The offline server as MainForm makes it, on a free port, with a webroot and a snapshot of the test's own.
/// </summary>
public sealed class LocalServerTests : IDisposable
{
    private static readonly HttpClient Http = new();
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder and server.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talrorel-server-" + Guid.NewGuid().ToString("N"));
    private readonly int _port = FreePort();
    private readonly LocalServer _server;

    public LocalServerTests()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "webroot", "css"));
        File.WriteAllText(Path.Combine(_dir, "webroot", "index.html"), "<p>Loans</p>");
        File.WriteAllText(Path.Combine(_dir, "webroot", "css", "app.css"), "p { color: red }");
        _server = new LocalServer(_port, "token1", Path.Combine(_dir, "webroot"), Path.Combine(_dir, "loans.db"));
        _server.Start();
    }

    public void Dispose()
    {
        _server.Stop();
        // Pooled SQLite connections can keep the database file open, which would make the folder
        // deletion fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is read back and then released for the
        // server.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private void MakeSnapshot()
    {
        using var db = new SqliteConnection("Data Source=" + Path.Combine(_dir, "loans.db"));
        db.Open();
        using var create = db.CreateCommand();
        // The NULL checks JSON null, and the quoted borrower checks string escaping.
        create.CommandText = "CREATE TABLE loans (id INTEGER, borrower TEXT, amount REAL, closed TEXT);" +
                             "INSERT INTO loans VALUES (1, 'Ada', 1200.5, NULL), (2, 'Bo \"B\"', 300, '2026-01-02');";
        create.ExecuteNonQuery();
    }

    /// <summary>
    /// Blocking on Result works because the server answers on the thread pool.
    /// </summary>
    private HttpResponseMessage Get(string path) => Http.GetAsync("http://localhost:" + _port + path).Result;

    [Fact]
    public void ServesWebrootFilesAndSnapshotRowsUnderTheTokenUrl()
    {
        MakeSnapshot();
        Assert.Equal("http://localhost:" + _port + "/token1", _server.BaseUrl);
        Assert.True(_server.IsRunning);

        var index = Get("/token1/");
        Assert.Equal("<p>Loans</p>", index.Content.ReadAsStringAsync().Result);
        Assert.Equal("text/html", index.Content.Headers.ContentType.MediaType);
        var css = Get("/token1/css/app.css");
        Assert.Equal("text/css", css.Content.Headers.ContentType.MediaType);
        var rows = Get("/token1/api/loans");
        Assert.Equal("application/json", rows.Content.Headers.ContentType.MediaType);
        // The 300 in the REAL column comes back as 300, and the quotes in the second borrower are
        // escaped with backslashes.
        Assert.Equal("[{\"id\":1,\"borrower\":\"Ada\",\"amount\":1200.5,\"closed\":null},{\"id\":2,\"borrower\":\"Bo \\\"B\\\"\",\"amount\":300,\"closed\":\"2026-01-02\"}]",
            rows.Content.ReadAsStringAsync().Result);
    }

    [Fact]
    public void RefusesUrlsOutsideTheTokenWritesUnknownTablesAndMissingOrOutsideFiles()
    {
        MakeSnapshot();
        // The table exists, but a wrong token still gives 404.
        Assert.Equal(HttpStatusCode.NotFound, Get("/token2/api/loans").StatusCode);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, Http.PostAsync(_server.BaseUrl + "/api/loans", new StringContent("{}")).Result.StatusCode);
        // This name is not found in sqlite_master under type 'table', so the lookup fails.
        Assert.Equal(HttpStatusCode.NotFound, Get("/token1/api/sqlite_master").StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, Get("/token1/missing.js").StatusCode);
        // This decodes once to "%2e%2e%2floans.db", a file name inside the webroot that does not
        // exist, so the database next to the webroot is not served.
        Assert.Equal(HttpStatusCode.NotFound, Get("/token1/%252e%252e%252floans.db").StatusCode);
    }

    [Fact]
    public void WithoutWebrootOrSnapshot_AnswersErrorsAndGoesOnServing()
    {
        // The fixture server is stopped first so the bare one can take the same port.
        _server.Stop();
        var bare = new LocalServer(_port, "token1", "", Path.Combine(_dir, "loans.db"));
        bare.Start();
        try
        {
            var missing = Get("/token1/api/loans");
            Assert.Equal(HttpStatusCode.InternalServerError, missing.StatusCode);
            Assert.Contains("unable to open database file", missing.Content.ReadAsStringAsync().Result);
            // Read-only opening did not create the database file.
            Assert.False(File.Exists(Path.Combine(_dir, "loans.db")));
            // With an empty webroot even the index gives 404, and the server is still answering
            // after the earlier 500.
            Assert.Equal(HttpStatusCode.NotFound, Get("/token1/").StatusCode);
        }
        finally { bare.Stop(); }
    }

    [Fact]
    public void StartThrowsWhileThePortIsHeldAndStopFreesIt()
    {
        _server.Stop();
        Assert.False(_server.IsRunning);
        var holder = new TcpListener(IPAddress.Loopback, _port);
        holder.Start();
        // Stop released the port, and now the holder has it, so Start throws.
        try { Assert.ThrowsAny<Exception>(() => _server.Start()); }
        finally { holder.Stop(); }
    }
}
