using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI;
using Microsoft.Data.SqlClient;

namespace Dalvavel.Tests;

/// <summary>
/// MainForm as Program.Main builds it, on the UI thread of the test run on the X display that test.sh
/// starts (Xvfb), against the stand-ins. Tests reach its controls and fields by name and run code on its
/// thread; windows it opens are found among Application.OpenForms.
/// </summary>
internal sealed class MainFormHost : IDisposable
{
    public MainForm Form { get; private set; } = null!;

    // Mono posts every await continuation of a WinForms thread through one control made on the first
    // such thread, so the MainForms of a test run all live on one UI thread, kept for the whole run.
    static readonly Lazy<Control> UiThread = new(() =>
    {
        Control? c = null;
        var ready = new ManualResetEventSlim();
        var t = new Thread(() => { c = new Control(); c.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait();
        return c!;
    });

    public MainFormHost()
    {
        SetPingHost("127.0.0.1");
        var shown = new ManualResetEventSlim();
        Ui(() =>
        {
            Form = new MainForm();
            Form.Shown += (_, _) => shown.Set();
            Form.Show();
        });
        if (!shown.Wait(TimeSpan.FromSeconds(60)))
            throw new InvalidOperationException("MainForm did not show");
    }

    /// <summary>The idle board pings the settings' PingHost (default 1.1.1.1): the tests ping this machine.</summary>
    public static void SetPingHost(string host)
    {
        var store = new AppSettingsService();
        var settings = store.Load();
        settings.PingHost = host;
        store.Save(settings);
    }

    public T Ui<T>(Func<T> f) => (T)UiThread.Value.Invoke(f);
    public void Ui(Action a) => UiThread.Value.Invoke(a);

    /// <summary>A field of MainForm (a control or state) by its name in the code.</summary>
    public T Get<T>(string name) => Ui(() => (T)typeof(MainForm)
        .GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(Form)!);

    /// <summary>Polls a condition on the UI thread until it holds or the time is up.</summary>
    public bool WaitFor(Func<bool> condition, int seconds = 30)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < until)
        {
            if (Ui(condition)) return true;
            Thread.Sleep(200);
        }
        return false;
    }

    /// <summary>An open window of the given type other than MainForm, once it shows.</summary>
    public T? WaitForForm<T>(int seconds = 30) where T : System.Windows.Forms.Form
    {
        T? found = null;
        WaitFor(() => (found = Application.OpenForms.OfType<T>().FirstOrDefault(f => f != Form && f.Visible)) != null, seconds);
        return found;
    }

    public bool LoggedIn => Ui(() => typeof(MainForm).GetField("_loginAccount", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Form) != null);

    /// <summary>Signs in through the login card as a user would and waits for the logged-in state.</summary>
    public void LogIn(string id, string pw)
    {
        Ui(() =>
        {
            Get<TextBox>("txtLoginId").Text = id;
            Get<TextBox>("txtLoginPw").Text = pw;
            Get<Button>("btnLogin").PerformClick();
        });
        Assert.True(WaitFor(() => LoggedIn, 90), "login as " + id + " did not finish");
    }

    /// <summary>A new ordinary branch, signed up and approved (as the agency admin would), with no PC bound yet.</summary>
    public static async Task<string> NewApprovedBranchAsync(string pw = "first-pw1")
    {
        var id = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
        await new DatabaseService().InsertBranchSignupAsync(new BranchSignup
        {
            Id = id, Pass = pw, BranchName = "지점" + id, Cellphone = "01055500101", Phone = "02-555-0101",
            President = "홍길동", Addr = "서울", BranchAd = "navi", BizNo = "1234567890", OnOff = "off",
            Email = id + "@shop.example", BirthDate = "800101", BizType = "서비스", Account = "국민은행 000",
        });
        using var conn = new SqlConnection(TestDb.Connection);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("UPDATE branchplus2 SET onoff = 'on', signup_state = '' WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
        return id;
    }

    public void Dispose()
    {
        try { Ui(() => Form.Close()); } catch { }
        WaitFor(() => Form.IsDisposed);
    }
}

internal static class TestDb
{
    // The services' own database (their connection strings are constants of the same form).
    public const string Connection = "Server=db.example;Database=dalvavel24_tory;User Id=app_user;Password=<password>;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";
}
