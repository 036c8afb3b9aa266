using System.ComponentModel;
using System.Windows.Forms;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;
using Microsoft.Data.SqlClient;

namespace Dalvavel.Tests;

/// <summary>Rows the account side writes, put in directly so the admin services have something to work on.</summary>
internal static class Seed
{
    const string Ops = "Server=db.example;Database=dalvavel24_tory;User Id=dalvavel24_tory;Password=<password>;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";
    internal const string Crm = "Server=db.example;Database=crm_db;User Id=crm_user;Password=<password>;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

    internal static string NewId() => "t5" + Guid.NewGuid().ToString("N").Substring(0, 10);

    internal static void Exec(string sql, params (string Name, object Value)[] ps) => Exec(Ops, sql, ps);

    internal static void Exec(string conn, string sql, params (string Name, object Value)[] ps)
    {
        using var c = new SqlConnection(conn);
        c.Open();
        using var cmd = new SqlCommand(sql, c);
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v);
        cmd.ExecuteNonQuery();
    }

    internal static string Branch(string ad = "navi", string grant = "branch", string onoff = "on", string state = "", string? name = null)
    {
        string id = NewId();
        Exec("INSERT INTO branchplus2 (id, branch_name, branch_ad, branch_president, branch_cellphone, branch_grant, onoff, signup_state, " +
             "branch_mac, branch_ip2, regdate, cms, cms_info, due_months) " +
             "VALUES (@id, @n, @ad, N'홍길동', '010-1111-2222', @g, @o, @s, '48-21-0B-33-72-6E', '203.0.113.5', GETDATE(), N'미확정', '33000', 0)",
             ("@id", id), ("@n", name ?? "지점 " + id), ("@ad", ad), ("@g", grant), ("@o", onoff), ("@s", state));
        return id;
    }
}

/// <summary>The branch admin console's jobs through AdminBranchService against the SQL stand-in.</summary>
[Collection("AdminDb")]
public class AdminBranchServiceTests
{
    readonly AdminBranchService _svc = new("", "tester");

    async Task<AdminBranchService.BranchRow> RowAsync(string id) => (await _svc.SearchAsync(id, 0, "id")).Single();

    [Fact]
    public async Task ApprovingASignupLeavesAutoTransferPendingUntilDone()
    {
        string id = Seed.Branch(onoff: "off", state: "wait");
        Assert.Contains(await _svc.GetPendingApprovalAsync(), b => b.Id == id);

        Assert.True(await _svc.ApproveSignupAsync(id));
        var row = await RowAsync(id);
        Assert.Equal("on", row.OnOff);
        Assert.True(row.IsCmsPending);
        Assert.False(await _svc.ApproveSignupAsync(id));   // 두 번 승인되지 않는다

        Assert.True(await _svc.CompleteCmsAsync(id));
        Assert.False((await RowAsync(id)).IsCmsPending);
    }

    [Fact]
    public async Task SuspendAndResumeAreListedAndKeptInHistory()
    {
        string id = Seed.Branch();
        Assert.True(await _svc.SetOnOffAsync(id, false));
        Assert.Contains(await _svc.GetStoppedAsync(), b => b.Id == id);
        Assert.True(await _svc.SetOnOffAsync(id, true));
        Assert.DoesNotContain(await _svc.GetStoppedAsync(), b => b.Id == id);
        Assert.Equal(new[] { "사용재개", "사용정지" }, (await _svc.GetHistoryAsync(id, 10)).Select(h => h.Kind));
    }

    [Fact]
    public async Task ResetPcClearsTheRegisteredMacAndIp()
    {
        string id = Seed.Branch();
        Assert.True(await _svc.ResetPcAsync(id));
        var row = await RowAsync(id);
        Assert.Equal("", row.RegisteredMac);
        Assert.Equal("", row.RegisteredIp);
    }

    [Fact]
    public async Task EditKeepsTheOldValuesInHistory()
    {
        string id = Seed.Branch(name: "옛 지점");
        var d = (await _svc.GetDetailAsync(id))!;
        Assert.True(await _svc.UpdateDetailAsync(d with { BranchName = "새 지점", DueMonths = "2" }));
        Assert.Equal(2, (await RowAsync(id)).DueMonths);
        var h = (await _svc.GetHistoryAsync(id, 5)).Single();
        Assert.Equal(("정보수정", "옛 지점", "새 지점"), (h.Kind, h.OldName, h.NewName));
    }

    [Fact]
    public async Task RetiredBranchLeavesTheListAndComesBackOnce()
    {
        string id = Seed.Branch();
        Assert.True(await _svc.RetireBranchAsync(id, "tester", "테스트"));
        Assert.Empty(await _svc.SearchAsync(id, 0, "id"));
        Assert.Equal("tester", (await _svc.ListRetiredAsync(id)).Single().RetiredBy);

        Assert.Equal((true, null), await _svc.RestoreBranchAsync(id));
        Assert.Single(await _svc.SearchAsync(id, 0, "id"));
        Assert.False((await _svc.RestoreBranchAsync(id)).ok);
    }

    [Fact]
    public async Task OwnershipChangeRequestIsShownAndFinished()
    {
        string id = Seed.Branch(name: "새상호");
        Seed.Exec("INSERT INTO branch_change_request (req_at, branch_id, old_name, new_name, old_president, new_president, state) " +
                  "VALUES (GETDATE(), @id, N'옛상호', N'새상호', N'홍길동', N'홍길동', 'wait')", ("@id", id));
        Assert.True(AdminBranchService.NeedsOwnershipFinish(await RowAsync(id)));
        Assert.Contains(await _svc.GetPendingOwnershipChangesAsync(), b => b.Id == id);
        Assert.Equal(new[] { ("지점명", "옛상호", "새상호") }, await _svc.GetOwnershipDiffAsync(id));

        Assert.True(await _svc.CompleteOwnershipChangeAsync(id));
        Assert.DoesNotContain(await _svc.GetPendingOwnershipChangesAsync(), b => b.Id == id);
        var last = (await _svc.GetHistoryAsync(id, 1)).Single();
        Assert.Equal(("명의변경", "옛상호"), (last.Kind, last.OldName));
    }

    [Fact]
    public async Task NoticeIsPutUpAndTakenDown()
    {
        string id = Seed.Branch();
        Assert.True(await _svc.SetNoticeAsync(id, "[안내] 새 버전이 나왔습니다"));
        Assert.Contains(await _svc.GetNoticedAsync(), b => b.Id == id && b.HasNotice);
        Assert.True(await _svc.SetNoticeAsync(id, ""));
        Assert.Equal("on", (await RowAsync(id)).OnOff);
    }

    [Fact]
    public async Task TheLastActiveSuperadminIsNotDemoted()
    {
        string a = Seed.Branch(grant: "superadmin");
        string off = Seed.Branch(grant: "superadmin", onoff: "off");     // 정지된 관리자는 세지 않는다
        int active = await _svc.CountSuperadminsAsync();
        Assert.Equal(AdminBranchService.GrantResult.Ok, await _svc.SetGrantAsync(off, "branch"));

        try
        {
            // 다른 정지되지 않은 superadmin 이 없으면 내리지 못한다 (있으면 내려진다)
            var result = await _svc.SetGrantAsync(a, "branch");
            Assert.Equal(active <= 1 ? AdminBranchService.GrantResult.LastSuperadmin : AdminBranchService.GrantResult.Ok, result);
            Assert.Equal(active <= 1 ? "superadmin" : "branch", (await RowAsync(a)).Grant);
        }
        finally { Seed.Exec("UPDATE branchplus2 SET onoff='off' WHERE id=@id", ("@id", a)); }   // 다음 실행의 셈에 끼지 않게
    }

    [Fact]
    public async Task AnAgencyAdminOnlyTouchesItsOwnBranchGrades()
    {
        string ad = "ag" + Guid.NewGuid().ToString("N").Substring(0, 6);
        string mine = Seed.Branch(ad: ad), other = Seed.Branch();
        var scoped = new AdminBranchService(ad, "agent");
        Assert.Equal(AdminBranchService.GrantResult.Ok, await scoped.SetGrantAsync(mine, "office"));
        Assert.Equal(AdminBranchService.GrantResult.NotAllowed, await scoped.SetGrantAsync(mine, "superadmin"));
        Assert.Equal(AdminBranchService.GrantResult.Failed, await scoped.SetGrantAsync(other, "office"));
        Assert.Equal(new[] { mine }, (await scoped.SearchAsync("", 3000)).Select(b => b.Id));
    }

    [Fact]
    public void DeleteGuardOwnershipMarkAndNoticeMarks()
    {
        var me = new AdminBranchService.BranchRow { Id = "me", Grant = "branch" };
        Assert.NotNull(AdminBranchService.WhyCannotDelete(me, "ME"));
        Assert.NotNull(AdminBranchService.WhyCannotDelete(new AdminBranchService.BranchRow { Id = "x", Grant = " SuperAdmin " }, "me"));
        Assert.Null(AdminBranchService.WhyCannotDelete(new AdminBranchService.BranchRow { Id = "x", Grant = "admin" }, "me"));
        Assert.True(AdminBranchService.NeedsOwnershipFinish(new AdminBranchService.BranchRow { BranchName = "새상호 [구:옛상호]" }));
        Assert.Equal(("새상호", "옛상호"), (AdminBranchService.NewNameOf("새상호 [구:옛상호]"), AdminBranchService.OldNameOf("새상호 [구:옛상호]")));

        Assert.True(AdminBranchService.IsOncePerDayNotice(" [안내] 받으세요 www.example.com/a."));
        Assert.Equal("받으세요", AdminBranchService.StripNoticeMark("[안내] [안내] 받으세요"));
        Assert.Equal("www.example.com/a", AdminBranchService.ExtractLink("받으세요 www.example.com/a."));
        Assert.Null(AdminBranchService.ExtractLink("링크 없음"));
    }
}

/// <summary>Logs, 1:1 answers and the MAC block list through AdminMiscService.</summary>
[Collection("AdminDb")]
public class AdminMiscServiceTests
{
    readonly AdminMiscService _svc = new("");

    [Fact]
    public async Task LoginFailLogIsListedGroupedAndCut()
    {
        string id = Seed.NewId();
        for (int i = 0; i < 2; i++)
            Seed.Exec("INSERT INTO login_fail_log (at, reason, login_id, public_ip, local_ip, mac) VALUES (GETDATE(), N'비밀번호 틀림', @id, '203.0.113.9', '10.0.0.2', '')", ("@id", id));
        var spec = AdminMiscService.Logs.First(l => l.Key == "loginfail");

        var rows = await _svc.ListAsync(spec, 7, id, 1000);
        Assert.Equal(2, rows.Count);
        Assert.Equal(spec.Columns.Length, rows[0].Length);
        Assert.Equal(2, await _svc.CountAsync(spec, 7, id));
        Assert.Equal(new[] { id, "2" }, (await _svc.GroupAsync(spec, 7, id, 500)).Single().Take(2));

        Assert.Equal(2, await _svc.DeleteAsync(spec, rows));
        Assert.Equal(0, await _svc.CountAsync(spec, 0, id));
    }

    [Fact]
    public async Task AnsweringACancelRequestClosesIt()
    {
        string id = Seed.Branch();
        Seed.Exec("INSERT INTO branch_qna (branch_id, branch_name, cellphone, email, memo, category, reg_date, state) VALUES (@id, N'해지 지점', '01011112222', 'a@example.com', N'그만 씁니다', N'해지요청', GETDATE(), N'접수')", ("@id", id));
        Assert.Equal("해지", (await _svc.GetCancelRequestKeysAsync())[id]);

        var q = (await _svc.ListQaAsync(id, true, 0)).Single();
        Assert.True(AdminMiscService.IsStopRequest(q.Category));
        Assert.True(await _svc.SaveQaAnswerAsync(q.Inx, "처리했습니다", "tester"));
        q = (await _svc.ListQaAsync(id, true, 0)).Single();
        Assert.Equal(("완료", "처리했습니다", "tester"), (q.State, q.Answer, q.AnswerBy));
        Assert.False((await _svc.GetCancelRequestKeysAsync()).ContainsKey(id));
        Assert.Equal(1, await _svc.DeleteQaAsync(new List<int> { q.Inx }));
    }

    [Fact]
    public async Task MacIsBlockedOnceAndUnblocked()
    {
        string id = Seed.NewId();
        string hex = Guid.NewGuid().ToString("N").Substring(0, 12);
        string mac = AdminMiscService.NormalizeMac(hex);
        Assert.Equal(17, mac.Length);
        Assert.Equal("", AdminMiscService.NormalizeMac("48-21-0B-33-72"));

        Assert.Equal(1, await _svc.AddCutManyAsync("차단 지점", id, new List<string> { hex, mac.ToLowerInvariant() }, "", "테스트"));
        Assert.Equal(0, await _svc.AddCutManyAsync("차단 지점", id, new List<string> { mac }, "", ""));
        var row = (await _svc.ListCutAsync(id, 500)).Single();
        Assert.Equal(mac, row.Mac);
        Assert.Equal(1, await _svc.DeleteCutAsync(new List<int> { row.Idx }));
        Assert.Empty(await _svc.ListCutAsync(id, 500));
    }

    [Fact]
    public async Task BranchMacsAreFoundWithTheirBlockState()
    {
        string id = Seed.Branch();
        Seed.Exec("UPDATE branchplus2 SET branch_mac=@m WHERE id=@id", ("@m", AdminMiscService.NormalizeMac(Guid.NewGuid().ToString("N").Substring(0, 12))), ("@id", id));
        var (name, list) = await _svc.LookupBranchMacsAsync(id);
        Assert.Equal("지점 " + id, name);
        var m = list.Single();
        Assert.Equal((1, false), (m.SharedWith, m.AlreadyBlocked));
        await _svc.AddCutManyAsync(name, id, new List<string> { m.Mac }, "", "");
        Assert.True((await _svc.LookupBranchMacsAsync(id)).list.Single().AlreadyBlocked);
    }
}

/// <summary>Payments, rollout targets and the always-on remote list.</summary>
[Collection("AdminDb")]
public class AdminOtherServiceTests
{
    [Fact]
    public async Task PaymentIsRecordedWithItsMemo()
    {
        string ad = "ag" + Guid.NewGuid().ToString("N").Substring(0, 6);
        string id = Seed.Branch(ad: ad);
        Assert.True(await AdminPaymentService.SaveAsync(id, "현금", "44,000", "11월 입금", "tester"));
        Assert.True(await AdminPaymentService.SaveAsync(id, "cms정상", "44000", "12월 입금", "tester"));
        var p = (await AdminPaymentService.ListAsync(ad, "")).Single();
        Assert.Equal(("cms정상", "44000", "12월 입금", true), (p.Cms, p.Fee, p.Memo, p.HasMemo));
        Assert.False(await AdminPaymentService.SaveAsync(Seed.NewId(), "현금", "1", "", "tester"));
    }

    [Fact]
    public async Task RolloutTargetsAreSavedAndChannelsCounted()
    {
        var svc = new UpdateRolloutService();
        var before = await svc.GetDetailAsync();
        string ad = "ag" + Guid.NewGuid().ToString("N").Substring(0, 6);
        Seed.Branch(ad: ad);
        try
        {
            Assert.True(await svc.SetOnlyListAsync("naviro," + ad, "테스트", "tester", "2026.8.11"));
            var cur = await svc.GetDetailAsync();
            Assert.Equal(("naviro," + ad, "2026.8.11", "tester"), (cur.only, cur.below, cur.changedBy));
            Assert.Equal("naviro," + ad, await svc.GetOnlyListAsync());
            Assert.Equal(1, (await svc.CountByChannelAsync())[ad]);
        }
        finally { await svc.SetOnlyListAsync(before.only, "테스트 되돌림", before.changedBy, before.below); }
    }

    [Fact]
    public async Task AlwaysOnRemoteListIsScopedToTheAgency()
    {
        string ad = "ag" + Guid.NewGuid().ToString("N").Substring(0, 6);
        string id = Seed.Branch(ad: ad);
        Seed.Exec("INSERT INTO remote_unattended (branch_id, branch_name, access_code, last_seen) VALUES (@id, N'옛 이름', '123456', GETDATE())", ("@id", id));
        var b = (await new RemoteAccessService(null).ListAsync(ad)).Single();
        Assert.Equal((id, "지점 " + id, "123456", true), (b.BranchId, b.BranchName, b.AccessCode, b.Online));
    }
}

/// <summary>The customer CRM: grades, the customer lists and the deleted-customer archive.</summary>
[Collection("AdminDb")]
public class CustomerCrmServiceTests
{
    readonly CustomerCrmService _svc = new();

    static void Customer(string agency, string name, string phone, string date) =>
        Seed.Exec(Seed.Crm, "INSERT INTO crm_customer (agency, cu_name, cu_phone, cu_date) VALUES (@a, @n, @p, @d)",
            ("@a", agency), ("@n", name), ("@p", phone), ("@d", date));

    static void Deleted(string agency, string name) =>
        Seed.Exec(Seed.Crm, "INSERT INTO crm_customer_deleted (del_at, del_by, idx, agency, cu_name, cu_phone, cu_price, cu_date) VALUES (GETDATE(), 'staff', 0, @a, @n, '01000000000', 50000, '2024-01-02')",
            ("@a", agency), ("@n", name));

    [Fact]
    public async Task NewBranchIsRegisteredWithItsOwnAgencyGrade()
    {
        string id = Seed.NewId();
        var none = await _svc.GetAdminAsync(id);
        Assert.False(none.Found || none.Failed);
        var admin = await _svc.EnsureAdminAsync(id, "가게 " + id);
        Assert.Equal((true, 100, "가게 " + id), (admin.Found, admin.Grade, admin.Agency));
        Assert.Equal(admin, await _svc.EnsureAdminAsync(id, "다른 이름"));
    }

    [Fact]
    public async Task GradeAdminSavesTheEditedRowsOwnAdminWhenTheGridIsSorted()
    {
        string a = Seed.NewId(), b = Seed.NewId();
        await _svc.EnsureAdminAsync(a, "가가가 " + a);
        await _svc.EnsureAdminAsync(b, "나나나 " + b);
        using var host = new MainFormHost();
        var form = host.Ui(() => { var f = new GradeAdminForm(_svc, _ => { }); f.Show(host.Form); return f; });
        try
        {
            var grid = host.Ui(() => form.Controls.OfType<DataGridView>().Single());
            DataGridViewRow RowOf(string id) => grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == id);
            Assert.True(host.WaitFor(() => grid.Rows.Cast<DataGridViewRow>().Any(r => (string)r.Cells[0].Value == b)));
            // Sorted by 대리점 from the last, the grid's rows no longer follow the list's order.
            host.Ui(() =>
            {
                grid.Sort(grid.Columns[1], ListSortDirection.Descending);
                RowOf(a).Cells[1].Value = "다른 대리점 " + a;
                form.Controls.OfType<Button>().Single(c => c.Text == "저장").PerformClick();
            });
            Assert.True(host.WaitFor(() => form.Controls.OfType<Label>().Any(l => l.Text == "1명 저장했습니다.")));
        }
        finally { host.Ui(form.Close); }
        Assert.Equal("다른 대리점 " + a, (await _svc.GetAdminAsync(a)).Agency);
        Assert.Equal("나나나 " + b, (await _svc.GetAdminAsync(b)).Agency);
    }

    [Fact]
    public async Task CustomerListsStayInTheAgency()
    {
        string a = "가게" + Seed.NewId(), b = "가게" + Seed.NewId();
        Customer(a, "단골", "010-1234-0001", DateTime.Today.AddYears(-3).ToString("yyyy-MM-dd"));
        Customer(a, "단골", "01012340001", DateTime.Today.AddYears(-2).ToString("yyyy-MM-dd"));
        Customer(a, "요즘", "010-1234-0002", DateTime.Today.ToString("yyyy-MM-dd"));
        Customer(b, "남의 손님", "010-1234-0003", DateTime.Today.AddYears(-3).ToString("yyyy-MM-dd"));

        Assert.True(await _svc.HasCustomersAsync(a));
        Assert.Equal(3, (await _svc.ExportCustomersAsync(a, null, null)).Count);
        Assert.Equal(new[] { "요즘" }, (await _svc.ExportCustomersAsync(a, DateTime.Today, DateTime.Today)).Select(c => c.CuName));
        var back = (await _svc.GetComeBackCustomersAsync(a, 12, true, 500)).Single();
        Assert.Equal(("단골", 2), (back.CuName, back.OrderType));
    }

    [Fact]
    public async Task DeletedCustomerIsRestoredOnlyInsideTheScope()
    {
        string a = "가게" + Seed.NewId(), b = "가게" + Seed.NewId();
        Deleted(a, "지운 손님");
        Deleted(b, "남의 손님");
        var mine = (await _svc.ListDeletedAsync(a, 90, false)).Single();
        var theirs = (await _svc.ListDeletedAsync(b, 90, false)).Single();
        Assert.Equal(50000, mine.Price);

        Assert.False((await _svc.RestoreDeletedAsync(theirs.DelIdx, "staff", a)).ok);
        Assert.True((await _svc.RestoreDeletedAsync(mine.DelIdx, "staff", a)).ok);
        Assert.False((await _svc.RestoreDeletedAsync(mine.DelIdx, "staff", null)).ok);   // 두 번은 안 된다
        Assert.Empty(await _svc.ListDeletedAsync(a, 90, false));
        Assert.True((await _svc.ListDeletedAsync(a, 90, true)).Single().IsRestored);
        Assert.Equal(new[] { "지운 손님" }, (await _svc.ExportCustomersAsync(a, null, null)).Select(c => c.CuName));
    }
}
