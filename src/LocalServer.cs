/*
 * Runs an HttpListener on a localhost port and answers only paths that begin with a per-launch
 * token. Under the token, api/<table> returns every row of that SQLite table as JSON, read over a
 * read-only connection, and any other path is a file from the webroot, with an empty path giving
 * index.html. Start registers the prefix and hands the listener to a background loop that answers
 * one request at a time. Stop closes the listener, which ends that loop, and every reply goes out
 * and is closed through Send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;

namespace TalroRel;

/// <summary>
/// Embedded local HTTP server for offline work: serves the bundled web app from the webroot folder
/// and the rows of the local SQLite snapshot (read-only), all under a base URL that carries the
/// per-launch token.
/// </summary>
public class LocalServer
{
    private readonly string _prefix;
    private readonly string _tokenPath;
    private readonly string _webroot;
    private readonly string _dbPath;
    private HttpListener? _listener;

    public LocalServer(int port, string token, string webroot, string dbPath)
    {
        _prefix = "http://localhost:" + port + "/";
        // With token "token1", Answer accepts "/token1" itself and anything under "/token1/".
        _tokenPath = "/" + token;
        BaseUrl = _prefix + token;
        _webroot = webroot;
        _dbPath = dbPath;
    }

    public string BaseUrl { get; }

    /// <summary>
    /// False before Start, after Stop (which nulls the field), or if the listener has stopped
    /// listening.
    /// </summary>
    public bool IsRunning => _listener?.IsListening == true;

    /// <summary>
    /// Listens on loopback; throws if another process already holds the port.
    /// </summary>
    public void Start()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(_prefix);
        // This throws if the port is taken, and _listener is only assigned afterwards, so a failed
        // Start leaves IsRunning false.
        listener.Start();
        _listener = listener;
        // Requests are answered on the thread pool, not on the UI thread that starts the server.
        Task.Run(() => ServeAsync(listener));
    }

    public void Stop()
    {
        // Closing makes the pending GetContextAsync in ServeAsync throw, which ends that loop.
        _listener?.Close();
        _listener = null;
    }

    /// <summary>
    /// The loop keeps the listener it was given, so after Stop and a new Start the old loop exits
    /// on its own closed listener.
    /// </summary>
    private async Task ServeAsync(HttpListener listener)
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch { return; } // closed by Stop()
            try { Answer(context); }
            catch (Exception ex)
            {
                // The exception text reaches the client, e.g. 500 with "unable to open database
                // file" when the snapshot is absent; a failure while sending is swallowed so the
                // loop keeps serving.
                try { SendText(context.Response, 500, ex.Message); } catch { /* the client has gone */ }
            }
        }
    }

    private void Answer(HttpListenerContext context)
    {
        // The path is decoded once, so "%252e" becomes the literal text "%2e" and is never decoded
        // again into ".".
        string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
        // A URL without this launch's token gets no page and no data.
        if (path != _tokenPath && !path.StartsWith(_tokenPath + "/"))
        {
            SendText(context.Response, 404, "Not found");
            return;
        }
        // "/token1/css/app.css" becomes "css/app.css"; "/token1" and "/token1/" both become "".
        path = path.Substring(_tokenPath.Length).TrimStart('/');
        // The token is checked first, so a POST with a wrong token gets 404 rather than 405.
        if (context.Request.HttpMethod != "GET")
            SendText(context.Response, 405, "The offline snapshot is read-only.");
        else if (path.StartsWith("api/"))
            SendRows(context.Response, path.Substring("api/".Length));
        else
            SendFile(context.Response, path.Length == 0 ? "index.html" : path);
    }

    private void SendFile(HttpListenerResponse response, string relativePath)
    {
        // The trailing separator stops a sibling folder such as "webroot2" from passing the prefix
        // check; with an empty webroot, File.Exists("") is false, so every file gives 404.
        string root = _webroot.Length == 0 ? "" : Path.GetFullPath(_webroot) + Path.DirectorySeparatorChar;
        // GetFullPath resolves ".." segments, so a path leading out of the webroot fails the
        // prefix check below.
        string file = root.Length == 0 ? "" : Path.GetFullPath(Path.Combine(root, relativePath));
        // A path that resolves outside the webroot counts as missing.
        if (file.StartsWith(root, StringComparison.Ordinal) && File.Exists(file))
            Send(response, 200, MimeMapping.GetMimeMapping(file), File.ReadAllBytes(file));
        else
            SendText(response, 404, "Not found: " + relativePath);
    }

    private void SendRows(HttpListenerResponse response, string table)
    {
        // In read-only mode a missing file is not created, so Open throws and ServeAsync answers
        // 500.
        var builder = new SqliteConnectionStringBuilder { DataSource = _dbPath, Mode = SqliteOpenMode.ReadOnly };
        using var db = new SqliteConnection(builder.ToString());
        db.Open();
        using var find = db.CreateCommand();
        // The requested name is passed as a parameter and only a real table name comes back;
        // sqlite_master has no row for itself, so asking for it gives 404.
        find.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name = $name";
        find.Parameters.AddWithValue("$name", table);
        if (find.ExecuteScalar() is not string name)
        {
            SendText(response, 404, "No such table: " + table);
            return;
        }
        using var select = db.CreateCommand();
        // Quotes inside the identifier are doubled, so a"b becomes "a""b".
        select.CommandText = "SELECT * FROM \"" + name.Replace("\"", "\"\"") + "\"";
        var rows = new List<Dictionary<string, object?>>();
        using (var reader = select.ExecuteReader())
        {
            while (reader.Read())
            {
                var row = new Dictionary<string, object?>();
                for (int i = 0; i < reader.FieldCount; i++)
                    row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(row);
            }
        }
        // The default length limit is lifted so large tables still serialise.
        string json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(rows);
        Send(response, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
    }

    private static void SendText(HttpListenerResponse response, int status, string text) =>
        Send(response, status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));

    private static void Send(HttpListenerResponse response, int status, string contentType, byte[] body)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
        response.Close();
    }
}
