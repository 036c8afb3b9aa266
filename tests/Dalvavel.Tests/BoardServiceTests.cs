using System.Reflection;
using System.Windows.Forms;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.Tests;

/// <summary>The shared boards (notice board, market, webhard list, library) through their Core services against the SQL stand-in.</summary>
public class BoardServiceTests
{
    internal static string NewKey(int n = 10) => "t" + Guid.NewGuid().ToString("N").Substring(0, n);

    [Fact]
    public async Task NoticeIsWrittenFoundReadCommentedAndDeleted()
    {
        var svc = new NoticeService();
        string board = NewKey(12), word = NewKey(8);
        int a = await svc.InsertAsync(board, "지도 안내", "본문 " + word + " 끝", "본사", false);
        int b = await svc.InsertAsync(board, "다른 글", "내용", "본사", false);
        Assert.True(a > 0 && b > a);
        // The keyword is trimmed and matched inside the body.
        Assert.Equal(new[] { a }, (await svc.ListAsync(board, " " + word + " ")).Select(p => p.Inx));
        Assert.Equal("본문 " + word + " 끝", (await svc.GetAsync(a))!.Content);

        int c = await svc.AddCommentAsync(a, "지점1", "감사합니다");
        int reply = await svc.AddCommentAsync(a, "본사", "네", c);
        int deep = await svc.AddCommentAsync(a, "지점2", "답글의 답글", reply);
        Assert.Equal(new int?[] { null, c, reply }, (await svc.ListCommentsAsync(a)).Select(x => x.ParentInx));
        Assert.Equal(3, (await svc.ListAsync(board, word)).Single().Comments);
        // A comment goes with its direct replies only.
        await svc.DeleteCommentAsync(c);
        Assert.Equal(new[] { deep }, (await svc.ListCommentsAsync(a)).Select(x => x.Inx));

        await svc.DeleteAsync(a);
        Assert.Null(await svc.GetAsync(a));
        Assert.Empty(await svc.ListCommentsAsync(a));
        Assert.Equal(new[] { b }, (await svc.ListAsync(board)).Select(p => p.Inx));
    }

    [Fact]
    public async Task PinnedPostsLeadTheBoardAndEveryReadIsCounted()
    {
        var svc = new NoticeService();
        string board = NewKey(12);
        int pinned = await svc.InsertAsync(board, "고정", null, null, true);
        int older = await svc.InsertAsync(board, "먼저", null, null, false);
        int newer = await svc.InsertAsync(board, "나중", null, null, false);
        Assert.Equal(new[] { pinned, newer, older }, (await svc.ListAsync(board)).Select(p => p.Inx));
        await svc.UpdateAsync(pinned, "고정 해제", null, false);
        Assert.Equal(new[] { newer, older, pinned }, (await svc.ListAsync(board)).Select(p => p.Inx));

        // Reads at the same moment are each counted (one UPDATE adds one).
        await Task.WhenAll(Enumerable.Range(0, 6).Select(_ => svc.IncrementViewsAsync(older)));
        Assert.Equal(6, (await svc.GetAsync(older))!.Views);
    }

    static MarketPost Post(string branch, string title) => new()
    {
        Category = "블랙박스", Title = title, Price = 120000, Condition = "새것", Body = "장착 3개월",
        BranchId = branch, ShopName = "시험점", Region = "[17900] 경기도 평택시 서정로", Phone = "010-0000-0000",
    };

    [Fact]
    public async Task MarketPostWithPhotosIsListedSoldEditedAndDeleted()
    {
        var svc = new MarketService();
        string branch = NewKey(), word = NewKey(8);
        byte[] img0 = { 1, 2, 3 }, th0 = { 9 }, img1 = { 4, 5 }, th1 = { 8 };
        int id = await svc.InsertAsync(Post(branch, "QXD " + word), new[] { (img0, th0), (img1, th1) });

        var listed = (await svc.ListAsync("블랙박스", word)).Single();
        Assert.False(MarketService.UsingSamples);
        Assert.Equal((id, 2, "평택", 0), (listed.Id, listed.PhotoCount, listed.Region, listed.Status));
        Assert.Equal(th0, (await svc.ThumbsAsync(new[] { id }))[id]);
        Assert.Equal(new[] { img0, img1 }, await svc.PhotosAsync(id));
        await svc.AddViewAsync(id);

        Assert.True(await svc.SetStatusAsync(id, branch, 2));
        Assert.Empty(await svc.ListAsync(null, word, hideSold: true));
        var edit = Post(branch, "QXD " + word + " 가격 내림");
        edit.Id = id;
        edit.Price = 90000;
        Assert.True(await svc.UpdateAsync(edit, branch, false, null));   // null keeps the photos
        var after = (await svc.ListAsync("전체", word)).Single();
        Assert.Equal((90000, 2, 1, 2), (after.Price, after.PhotoCount, after.Views, after.Status));

        Assert.True(await svc.DeleteAsync(id, branch));
        Assert.Empty(await svc.ListAsync(null, word));
        Assert.True(await svc.HasPostedAsync(branch));   // a deleted post still counts
    }

    [Fact]
    public async Task MarketPostIsChangedOnlyByItsBranchOrAnAdminAndAFailedPhotoLeavesNoPost()
    {
        var svc = new MarketService();
        string branch = NewKey(), other = NewKey(), word = NewKey(8);
        int id = await svc.InsertAsync(Post(branch, word), Array.Empty<(byte[], byte[])>());
        var edit = Post(branch, word + " 수정");
        edit.Id = id;
        Assert.False(await svc.SetStatusAsync(id, other, 1));
        Assert.False(await svc.UpdateAsync(edit, other, false, null));
        Assert.False(await svc.DeleteAsync(id, other));
        Assert.Equal(word, (await svc.ListAsync(null, word)).Single().Title);
        Assert.True(await svc.UpdateAsync(edit, other, true, null));
        Assert.True(await svc.DeleteAsync(id, other, admin: true));

        // A photo the database refuses (img is NOT NULL) rolls the whole post back.
        string lost = NewKey(8);
        await Assert.ThrowsAsync<Microsoft.Data.SqlClient.SqlException>(() => svc.InsertAsync(Post(branch, lost), new (byte[], byte[])[] { (new byte[] { 1 }, new byte[] { 1 }), (null!, new byte[] { 1 }) }));
        Assert.Empty(await svc.ListAsync(null, lost));
    }

    [Fact]
    public async Task WebhardRowsAreListedByBranchAndKeywordAndCountDownloads()
    {
        var svc = new WebhardService();
        string branch = NewKey(), word = NewKey(8);
        long big = 5L * 1024 * 1024 * 1024;
        int a = await svc.InsertAsync(branch, "시험점", "지도 자료", "설명", "http://dl.example/upload/files/x.bin", word + ".zip", big);
        int b = await svc.InsertAsync(branch, "시험점", "다른 자료", null, null, null, null);
        Assert.Equal(new[] { b, a }, (await svc.ListAsync(false, branchId: branch)).Select(i => i.Inx));
        var hit = (await svc.ListAsync(true, word)).Single();    // the file name matches
        Assert.Equal((a, big, (string?)null), (hit.Inx, hit.FileSize, hit.Content));
        Assert.Equal("설명", (await svc.GetAsync(a))!.Content);

        await svc.IncrementDownloadsAsync(a);
        await svc.SetActiveAsync(a, false);
        Assert.Empty(await svc.ListAsync(true, word));
        var hidden = (await svc.ListAsync(false, word)).Single();
        Assert.Equal((1, false), (hidden.Downloads, hidden.Active));
        await svc.DeleteAsync(a);
        Assert.Null(await svc.GetAsync(a));
    }

    [Fact]
    public async Task AWebhardSearchInTheProgramDisposesTheCardsItReplaces()
    {
        var id = await MainFormHost.NewApprovedBranchAsync();
        await new WebhardService().InsertAsync(id, "시험점", "카드 " + id, null, null, null, null);
        using var host = new MainFormHost();
        host.LogIn(id, "first-pw1");
        host.Ui(() => host.Get<Button>("btnNavAtlan").PerformClick());
        WebhardForm? wh = null;
        Assert.True(host.WaitFor(() => (wh = (host.Get<Dictionary<string, Form>>("_menuTabs").TryGetValue("webhard", out var f) ? f : null) as WebhardForm) != null));
        T Field<T>(string name) => (T)typeof(WebhardForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(wh)!;
        var cards = Field<FlowLayoutPanel>("_cards");
        Control? card = null;
        Assert.True(host.WaitFor(() => (card = host.Ui(() => cards.Controls.Cast<Control>()
            .FirstOrDefault(c => c.Controls.Cast<Control>().Any(l => l.Text == "카드 " + id)))) != null), "the branch's card is not listed");
        host.Ui(() => { Field<TextBox>("_search").Text = id; Field<Button>("_searchBtn").PerformClick(); });
        Assert.True(host.WaitFor(() => host.Ui(() => card!.IsDisposed)), "the replaced card was not disposed");
    }

    [Fact]
    public async Task LibraryCategoryAndItemsAreKeptInOrderAndACategoryInUseStays()
    {
        var svc = new LibraryService();
        string cat = NewKey(12), word = NewKey(8);
        await svc.UpsertCategoryAsync(cat, "시험", null, 99, true);
        await svc.UpsertCategoryAsync(cat, "시험 자료", "🧪", 98, true);   // the same key is updated
        var row = (await svc.ListCategoriesAsync()).Single(c => c.Key == cat);
        Assert.Equal(("시험 자료", "🧪", 98, true), (row.Label, row.Icon, row.SortOrder, row.Active));
        await svc.LoadCategoriesAsync();
        Assert.Equal("시험 자료", LibraryService.CategoryLabel(cat));

        int plain = await svc.InsertAsync(cat, "펌웨어 " + word, "설명", "아이나비", "http://x/f.zip", "f.zip", 1536, true, false, null);
        int pinned = await svc.InsertAsync(cat, "매뉴얼", null, word, null, null, null, true, true, "본사");
        int hidden = await svc.InsertAsync(cat, "숨김 " + word, null, null, null, null, null, false, false, null);
        Assert.Equal(new[] { pinned, plain }, (await svc.ListAsync(true, cat, word)).Select(i => i.Inx));
        Assert.Equal(3, (await svc.ListAsync(false, cat)).Count);
        await svc.IncrementViewsAsync(plain);
        var item = (await svc.GetAsync(plain))!;
        Assert.Equal(("설명", "관리자", 1, 1536L), (item.Content, item.Writer, item.Views, item.FileSize));

        Assert.Equal(3, await svc.DeleteCategoryAsync(cat));
        foreach (int i in new[] { plain, pinned, hidden }) await svc.DeleteAsync(i);
        Assert.Equal(0, await svc.DeleteCategoryAsync(cat));
        Assert.DoesNotContain(await svc.ListCategoriesAsync(), c => c.Key == cat);
    }
}
