using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Dalvavel.Core.Models;
using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services;

/// <summary>
/// 본 DB — 지사 계정(branchplus2)과 로그인 관문, 가입, 인증 PC 초기화, 아이디·비밀번호 찾기,
/// 1:1 문의, 모델 대장(product_2012), 아이나비3D 기기 대장.
/// </summary>
public class DatabaseService
{
    const string ConnectionString = "Server=db.example;Database=dalvavel24_tory;User Id=app_user;Password=<password>;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

    /// <summary>연속으로 이만큼 틀리면 로그인이 잠긴다.</summary>
    public const int LockAfterFails = 5;
    /// <summary>인증 PC 초기화 하루 허용 횟수.</summary>
    public const int ResetsPerDay = 2;
    /// <summary>보낸 인증번호가 통하는 시간(분).</summary>
    const int CodeMinutes = 10;

    public enum ResetVerify
    {
        Ok, DeviceLimit, NoAccount, WrongPw, WrongPresident, WrongBizNo, WrongEmail, WrongPhone,
        NoEmailRegistered, NoPhoneRegistered, OutOfFramLot, BlockedFramLot, Limit
    }

    /// <summary>내 1:1 문의 한 줄. Unread = 답변이 왔는데 아직 안 읽음.</summary>
    public record MyQaRow(int Inx, string Date, string Category, string Memo, string Answer, string AnswerAt, bool Unread);

    /// <summary>최근 작업(설치한 모델)과 그 횟수·마지막 때.</summary>
    public class RecentModel
    {
        public string? Name { get; set; }
        public string? MemoryVer { get; set; }
        public int Count { get; set; }
        public DateTime Last { get; set; }
    }

    /// <summary>인증 초기화 결과 — 화면에 그대로 보일 Message.</summary>
    public record PcResetResult(bool Ok, string Message);

    /// <summary>인터넷에 닿는가(망이 아예 없으면 false).</summary>
    public bool IsOnline
    {
        get
        {
            try { return NetworkInterface.GetIsNetworkAvailable(); }
            catch (Exception) { return true; }
        }
    }

    // ════════════════════════════ 로그인 관문 ════════════════════════════

    /// <summary>사용기간 만료로 막은 PC 인가(branch_cut). MAC 은 구분자·대소문자를 떼고 비교한다.</summary>
    public async Task<bool> IsMacBlockedAsync(string mac)
    {
        var m = NormMac(mac);
        if (m.Length == 0) return false;
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand("SELECT COUNT(*) FROM branch_cut WHERE UPPER(REPLACE(REPLACE(mac,'-',''),':','')) = @m", conn);
        cmd.Parameters.AddWithValue("@m", m);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
    }

    public async Task<bool> BranchIdExistsAsync(string id)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand("SELECT COUNT(*) FROM branchplus2 WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", (id ?? "").Trim());
        return Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
    }

    public async Task<bool> BranchNameExistsAsync(string name)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand("SELECT COUNT(*) FROM branchplus2 WHERE branch_name = @n", conn);
        cmd.Parameters.AddWithValue("@n", (name ?? "").Trim());
        return Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
    }

    /// <summary>그 지점명을 다른 아이디가 쓰고 있나.</summary>
    public async Task<bool> BranchNameTakenByOtherAsync(string name, string loginId)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand("SELECT COUNT(*) FROM branchplus2 WHERE branch_name = @n AND id <> @id", conn);
        cmd.Parameters.AddWithValue("@n", (name ?? "").Trim());
        cmd.Parameters.AddWithValue("@id", (loginId ?? "").Trim());
        return Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
    }

    /// <summary>마지막 로그인(또는 잠금 풀기) 뒤 비밀번호를 연속으로 틀린 횟수.</summary>
    public async Task<int> ConsecutiveLoginFailsAsync(string id)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand("SELECT login_fails FROM branchplus2 WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", (id ?? "").Trim());
        var v = await cmd.ExecuteScalarAsync();
        return v == null || v is DBNull ? 0 : Convert.ToInt32(v);
    }

    /// <summary>연속 LockAfterFails 번 틀려 잠겼나.</summary>
    public async Task<bool> IsBranchLockedAsync(string id) => await ConsecutiveLoginFailsAsync(id) >= LockAfterFails;

    /// <summary>잠금을 푼다(틀린 횟수를 0 으로). byWhom 은 통합 로그에 남긴다.</summary>
    public static async Task UnlockBranchLoginAsync(string id, string byWhom)
    {
        using (var conn = await OpenAsync())
        {
            using var cmd = new SqlCommand("UPDATE branchplus2 SET login_fails = 0 WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", (id ?? "").Trim());
            await cmd.ExecuteNonQueryAsync();
        }
        await new BranchEventService().LogAsync("login_lock", id, "풀림", byWhom, true);
    }

    /// <summary>
    /// 아이디·비밀번호 확인. 맞으면 계정(정지·승인대기 여부는 호출 측이 본다), 틀리면 null.
    /// 틀리면 연속 틀린 횟수를 하나 올리고, 맞으면 0 으로 돌린다. 잠긴 계정은 비밀번호가 맞아도 null.
    /// </summary>
    public async Task<BranchAccount?> AuthenticateBranchAsync(string id, string pw)
    {
        id = (id ?? "").Trim();
        using var conn = await OpenAsync();
        BranchAccount acc;
        string plain, hash;
        int fails;
        using (var cmd = new SqlCommand(
            "SELECT id, ISNULL(branch_name,''), ISNULL(branch_grant,''), ISNULL(branch_ad,''), ISNULL(onoff,''), ISNULL(branch_info,''), " +
            "       ISNULL(branch_mac,''), ISNULL(branch_mac2,''), ISNULL(branch_pcguid,''), ISNULL(branch_ip2,''), ISNULL(signup_state,''), " +
            "       ISNULL(branch_pass,''), ISNULL(pass_hash,''), login_fails " +
            "FROM branchplus2 WHERE id = @id", conn))
        {
            cmd.Parameters.AddWithValue("@id", id);
            using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return null;
            acc = new BranchAccount
            {
                Id = r.GetString(0).Trim(),
                BranchName = r.GetString(1),
                Grant = r.GetString(2),
                Channel = r.GetString(3),
                OnOff = r.GetString(4),
                Notice = r.GetString(5),
                RegisteredMac = r.GetString(6),
                ExtraMacs = r.GetString(7).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList(),
                RegisteredPcGuid = r.GetString(8),
                RegisteredIp = r.GetString(9),
                SignupState = r.GetString(10),
            };
            plain = r.GetString(11);
            hash = r.GetString(12);
            fails = r.IsDBNull(13) ? 0 : Convert.ToInt32(r.GetValue(13));
        }
        if (fails >= LockAfterFails) return null;
        bool ok = PasswordMatches(plain, hash, pw ?? "");
        using (var up = new SqlCommand(ok
                   ? "UPDATE branchplus2 SET login_fails = 0 WHERE id = @id"
                   : "UPDATE branchplus2 SET login_fails = login_fails + 1 WHERE id = @id", conn))
        {
            up.Parameters.AddWithValue("@id", acc.Id);
            await up.ExecuteNonQueryAsync();
        }
        return ok ? acc : null;
    }

    /// <summary>로그인 실패 한 줄(login_fail_log).</summary>
    public async Task InsertLoginFailAsync(string reason, string enteredId, string publicIp, string localIp, string mac)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand(
            "INSERT INTO login_fail_log (at, login_id, reason, public_ip, local_ip, mac) VALUES (GETDATE(), @id, @r, @pub, @loc, @mac)", conn);
        cmd.Parameters.AddWithValue("@id", Cut(enteredId ?? "", 50));
        cmd.Parameters.AddWithValue("@r", Cut(reason ?? "", 100));
        cmd.Parameters.AddWithValue("@pub", Cut(publicIp ?? "", 50));
        cmd.Parameters.AddWithValue("@loc", Cut(localIp ?? "", 50));
        cmd.Parameters.AddWithValue("@mac", Cut(mac ?? "", 100));
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task UpdateBranchVersionAsync(string id, string ver)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand("UPDATE branchplus2 SET branch_ver = @v WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@v", Cut(ver ?? "", 40));
        cmd.Parameters.AddWithValue("@id", (id ?? "").Trim());
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>권한(branch_grant)에 admin 이 들어 있는 계정인가(superadmin 포함).</summary>
    public async Task<bool> IsAdminAccountAsync(string id)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand("SELECT ISNULL(branch_grant,'') FROM branchplus2 WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", (id ?? "").Trim());
        var v = await cmd.ExecuteScalarAsync();
        return v is string g && g.IndexOf("admin", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>해지 요청(1:1 문의 '해지요청')에 본사가 단 답변 중 가장 최근 것. 없으면 ("", "").</summary>
    public async Task<(string cancelAnswer, string answeredAt)> GetCancelAnswerAsync(string id, string branchName)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand(
            "SELECT TOP 1 answer, answer_at FROM branch_qna " +
            "WHERE (branch_id = @id OR (ISNULL(branch_id,'') = '' AND branch_name = @n AND @n <> '')) " +
            "  AND category = @c AND ISNULL(answer,'') <> '' ORDER BY answer_at DESC, inx DESC", conn);
        cmd.Parameters.AddWithValue("@id", (id ?? "").Trim());
        cmd.Parameters.AddWithValue("@n", (branchName ?? "").Trim());
        cmd.Parameters.AddWithValue("@c", "해지요청");
        using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return ("", "");
        return (r.GetString(0), r.IsDBNull(1) ? "" : Convert.ToDateTime(r.GetValue(1)).ToString("yyyy-MM-dd"));
    }

    // ════════════════════════════ 가입 ════════════════════════════

    /// <summary>가입 자동승인 코드(app_settings 'signup_auto_code'). 없으면 "".</summary>
    public async Task<string> GetSignupAutoCodeAsync()
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand("SELECT ISNULL(value,'') FROM app_settings WHERE name = @k", conn);
        cmd.Parameters.AddWithValue("@k", "signup_auto_code");
        return ((await cmd.ExecuteScalarAsync()) as string ?? "").Trim();
    }

    /// <summary>
    /// 가입 신청을 넣는다. OnOff 가 'off' 면 승인 대기(signup_state='wait')로, 'on'(자동승인 코드)이면 바로 쓴다.
    /// 비밀번호는 해시로만 남긴다. 같은 아이디가 있으면 예외.
    /// </summary>
    public async Task InsertBranchSignupAsync(BranchSignup s)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand(
            "INSERT INTO branchplus2 (id, pass_hash, branch_name, branch_cellphone, branch_phone, branch_president, branch_addr, branch_ad, " +
            "  branch_bizno, auth_code, onoff, signup_state, pw_answer, branch_email, branch_birth, branch_biztype, branch_account, pw_question, " +
            "  branch_grant, login_fails, regdate) " +
            "VALUES (@id, @h, @name, @cell, @phone, @pres, @addr, @ad, @biz, @auth, @onoff, @state, @pwa, @email, @birth, @btype, @acct, @pwq, '', 0, GETDATE())", conn);
        string onoff = (s.OnOff ?? "").Trim();
        cmd.Parameters.AddWithValue("@id", (s.Id ?? "").Trim());
        cmd.Parameters.AddWithValue("@h", HashPassword(s.Pass ?? ""));
        cmd.Parameters.AddWithValue("@name", s.BranchName ?? "");
        cmd.Parameters.AddWithValue("@cell", s.Cellphone ?? "");
        cmd.Parameters.AddWithValue("@phone", s.Phone ?? "");
        cmd.Parameters.AddWithValue("@pres", s.President ?? "");
        cmd.Parameters.AddWithValue("@addr", s.Addr ?? "");
        cmd.Parameters.AddWithValue("@ad", s.BranchAd ?? "");
        cmd.Parameters.AddWithValue("@biz", s.BizNo ?? "");
        cmd.Parameters.AddWithValue("@auth", s.AuthCode ?? "");
        cmd.Parameters.AddWithValue("@onoff", onoff);
        cmd.Parameters.AddWithValue("@state", onoff.Equals("off", StringComparison.OrdinalIgnoreCase) ? "wait" : "");
        cmd.Parameters.AddWithValue("@pwa", s.PwAnswer ?? "");
        cmd.Parameters.AddWithValue("@email", s.Email ?? "");
        cmd.Parameters.AddWithValue("@birth", s.BirthDate ?? "");
        cmd.Parameters.AddWithValue("@btype", s.BizType ?? "");
        cmd.Parameters.AddWithValue("@acct", s.Account ?? "");
        cmd.Parameters.AddWithValue("@pwq", s.PwQuestion ?? "");
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// 가입 신청서(입력 칸 그대로)를 받아 확인하고 승인 대기로 넣는다. 승인코드(authCode)를 주면
    /// 소속(branch_ad)으로 남긴다.
    /// </summary>
    public async Task<ProcessResult> SubmitBranchSignupAsync(string id, string pw, string branchName, string president, string bizNo,
        string? authCode, string bank, string account, string birth, string addr, string addrDetail, string cell, string phone,
        bool agreeTerms, bool agreePrivacy, bool agreeCms, bool verified = false, string? email = null, string? bizType = null,
        string? busiCode = null, string? busiName = null, string? agreementText = null)
    {
        if (!agreeTerms || !agreePrivacy || !agreeCms) return new ProcessResult(false, "약관에 모두 동의하셔야 합니다.");
        id = (id ?? "").Trim();
        if (id.Length == 0 || string.IsNullOrEmpty(pw)) return new ProcessResult(false, "아이디 또는 패스워드는 필수 입력입니다.");
        if (string.IsNullOrWhiteSpace(branchName) || string.IsNullOrWhiteSpace(president) || string.IsNullOrWhiteSpace(cell))
            return new ProcessResult(false, "대리점명 · 핸드폰 · 대표자이름은 필수 입력사항입니다.");
        try
        {
            if (await BranchIdExistsAsync(id)) return new ProcessResult(false, "이미 사용 중인 아이디입니다.");
            if (await BranchNameExistsAsync(branchName)) return new ProcessResult(false, "이미 사용 중인 지점명입니다.");
            string ad = (authCode ?? "").Trim();
            await InsertBranchSignupAsync(new BranchSignup
            {
                Id = id,
                Pass = pw,
                BranchName = branchName.Trim(),
                Cellphone = (cell ?? "").Trim(),
                Phone = (phone ?? "").Trim(),
                President = president.Trim(),
                Addr = ((addr ?? "").Trim() + " " + (addrDetail ?? "").Trim()).Trim(),
                BranchAd = ad.Length > 0 ? ad : "navi",
                BizNo = (bizNo ?? "").Replace("-", "").Trim(),
                AuthCode = ad,
                OnOff = "off",
                Email = (email ?? "").Trim(),
                BirthDate = (birth ?? "").Trim(),
                BizType = (bizType ?? "").Trim(),
                Account = BankAccounts.Join(bank, account),
            });
            return new ProcessResult(true, "");
        }
        catch (Exception ex) { return new ProcessResult(false, "신청 처리 중 오류가 발생했습니다.\n" + ex.Message); }
    }

    // ════════════════════════════ 지점 정보 ════════════════════════════

    /// <summary>지점 정보. 비밀번호는 돌려주지 않는다(Password 는 빈 값).</summary>
    public async Task<BranchInfo?> GetBranchInfoAsync(string id)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand(
            "SELECT id, ISNULL(branch_name,''), ISNULL(branch_phone,''), ISNULL(branch_cellphone,''), ISNULL(branch_president,''), " +
            "       ISNULL(branch_addr,''), ISNULL(branch_bizno,''), ISNULL(branch_email,''), ISNULL(branch_birth,''), ISNULL(branch_biztype,''), " +
            "       ISNULL(branch_account,''), regdate, ISNULL(pw_answer,''), ISNULL(pw_question,'') " +
            "FROM branchplus2 WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", (id ?? "").Trim());
        using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        return new BranchInfo
        {
            Id = r.GetString(0).Trim(),
            BranchName = r.GetString(1),
            Phone = r.GetString(2),
            CellPhone = r.GetString(3),
            President = r.GetString(4),
            Address = r.GetString(5),
            BusinessNumber = r.GetString(6),
            Email = r.GetString(7),
            BirthDate = r.GetString(8),
            BusinessType = r.GetString(9),
            BankAccount = r.GetString(10),
            RegDate = r.IsDBNull(11) ? "" : Convert.ToDateTime(r.GetValue(11)).ToString("yyyy-MM-dd"),
            SecurityAnswer = r.GetString(12),
            SecurityQuestion = r.GetString(13),
        };
    }

    /// <summary>사용자정보수정 — 대표자·사업자번호·휴대폰·전화·이메일·주소.</summary>
    public async Task<bool> UpdateBranchUserInfoAsync(BranchInfo info)
    {
        try
        {
            using var conn = await OpenAsync();
            using var cmd = new SqlCommand(
                "UPDATE branchplus2 SET branch_president = @p, branch_bizno = @b, branch_cellphone = @c, branch_phone = @ph, " +
                "       branch_email = @e, branch_addr = @a WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@p", info.President ?? "");
            cmd.Parameters.AddWithValue("@b", info.BusinessNumber ?? "");
            cmd.Parameters.AddWithValue("@c", info.CellPhone ?? "");
            cmd.Parameters.AddWithValue("@ph", info.Phone ?? "");
            cmd.Parameters.AddWithValue("@e", info.Email ?? "");
            cmd.Parameters.AddWithValue("@a", info.Address ?? "");
            cmd.Parameters.AddWithValue("@id", (info.Id ?? "").Trim());
            return await cmd.ExecuteNonQueryAsync() > 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>지금 비밀번호가 맞나(틀린 횟수에는 세지 않는다).</summary>
    public async Task<bool> VerifyBranchPasswordAsync(string id, string pw)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand("SELECT ISNULL(branch_pass,''), ISNULL(pass_hash,'') FROM branchplus2 WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", (id ?? "").Trim());
        using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() && PasswordMatches(r.GetString(0), r.GetString(1), pw ?? "");
    }

    /// <summary>새 비밀번호(해시로만 남기고 옛 평문은 지운다).</summary>
    public async Task<bool> UpdateBranchPasswordAsync(string id, string newPass)
    {
        if (string.IsNullOrEmpty(newPass)) return false;
        try { return await SetPasswordAsync((id ?? "").Trim(), newPass); }
        catch (Exception) { return false; }
    }

    public async Task<bool> UpdateBranchEmailAsync(string id, string email)
    {
        try
        {
            using var conn = await OpenAsync();
            using var cmd = new SqlCommand("UPDATE branchplus2 SET branch_email = @e WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@e", (email ?? "").Trim());
            cmd.Parameters.AddWithValue("@id", (id ?? "").Trim());
            return await cmd.ExecuteNonQueryAsync() > 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>지점이 제 이메일을 등록해 두었나.</summary>
    public async Task<bool> HasOwnEmailAsync(string id)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand("SELECT ISNULL(branch_email,'') FROM branchplus2 WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", (id ?? "").Trim());
        return ((await cmd.ExecuteScalarAsync()) as string ?? "").Contains('@');
    }

    /// <summary>지점 연락처. 없는 아이디면 모두 "".</summary>
    public async Task<(string Name, string Cell, string Phone, string Email)> GetBranchContactAsync(string id)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand(
            "SELECT ISNULL(branch_name,''), ISNULL(branch_cellphone,''), ISNULL(branch_phone,''), ISNULL(branch_email,'') FROM branchplus2 WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", (id ?? "").Trim());
        using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return ("", "", "", "");
        return (r.GetString(0).Trim(), r.GetString(1).Trim(), r.GetString(2).Trim(), r.GetString(3).Trim());
    }

    /// <summary>아이디 찾기 — 대표자와 (휴대폰 또는 사무실) 전화번호가 맞는 아이디들. 번호는 숫자만 비교한다.</summary>
    public async Task<List<string>> FindBranchIdsAsync(string phone, string president)
    {
        var list = new List<string>();
        string digits = Digits(phone);
        if (digits.Length < 9 || string.IsNullOrWhiteSpace(president)) return list;
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand(
            "SELECT id, ISNULL(branch_cellphone,''), ISNULL(branch_phone,'') FROM branchplus2 WHERE branch_president = @p ORDER BY id", conn);
        cmd.Parameters.AddWithValue("@p", president.Trim());
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            if (Digits(r.GetString(1)) == digits || Digits(r.GetString(2)) == digits)
                list.Add(r.GetString(0).Trim());
        return list;
    }

    /// <summary>등록 이메일 안내문(주소 가운데는 가린다).</summary>
    public async Task<string> FindEmailsByIdAsync(string id)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand("SELECT ISNULL(branch_email,'') FROM branchplus2 WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", (id ?? "").Trim());
        var v = await cmd.ExecuteScalarAsync();
        if (v == null || v is DBNull) return "등록되어 있는 아이디가 없습니다.";
        string email = ((string)v).Trim();
        if (!email.Contains('@')) return $"'{id.Trim()}' 에 등록된 이메일이 없습니다.";
        int at = email.IndexOf('@');
        string local = email.Substring(0, at);
        string shown = (local.Length <= 2 ? local.Substring(0, 1) : local.Substring(0, 2)) + new string('*', Math.Max(1, local.Length - 2)) + email.Substring(at);
        return $"'{id.Trim()}' 에 등록된 이메일: {shown}";
    }

    /// <summary>그 아이디의 휴대폰 번호가 맞나(숫자만 비교).</summary>
    public async Task<bool> BranchPhoneMatchesAsync(string id, string phone)
    {
        string d = Digits(phone);
        if (d.Length == 0) return false;
        var c = await GetBranchContactAsync(id);
        return Digits(c.Cell) == d;
    }

    /// <summary>그 아이디의 이메일이 맞나(대소문자 무시).</summary>
    public async Task<bool> BranchEmailMatchesAsync(string id, string email)
    {
        string e = (email ?? "").Trim();
        if (e.Length == 0) return false;
        var c = await GetBranchContactAsync(id);
        return string.Equals(c.Email, e, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>임시 비밀번호를 새로 만들어 건다(예전 비밀번호는 못 쓴다). 없는 아이디면 null.</summary>
    public async Task<string?> IssueTempPasswordAsync(string id)
    {
        const string chars = "abcdefghjkmnpqrstuvwxyz23456789";
        var b = new byte[8];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        string pw = new string(b.Select(x => chars[x % chars.Length]).ToArray());
        return await SetPasswordAsync((id ?? "").Trim(), pw) ? pw : null;
    }

    /// <summary>지점 변경(양도) 신청 — 지금 값과 새 값을 함께 남긴다. 기다리던 신청이 있으면 새 것으로 바꾼다.</summary>
    public async Task<bool> SubmitOwnershipChangeAsync(string oldName, string newName, string oldPresident, BranchInfo info)
    {
        try
        {
            using var conn = await OpenAsync();
            using var cmd = new SqlCommand(
                "DELETE FROM branch_change_request WHERE branch_id = @id AND state = 'wait'; " +
                "INSERT INTO branch_change_request (req_at, branch_id, old_name, new_name, old_president, new_president, old_bizno, new_bizno, " +
                "  old_cell, new_cell, old_phone, new_phone, old_email, new_email, old_addr, new_addr, old_birth, new_birth, " +
                "  old_biztype, new_biztype, old_account, new_account, state) " +
                "SELECT GETDATE(), id, @on, @nn, @op, @np, branch_bizno, @nb, branch_cellphone, @nc, branch_phone, @nph, " +
                "       branch_email, @ne, branch_addr, @na, branch_birth, @nbi, branch_biztype, @nbt, branch_account, @nac, 'wait' " +
                "FROM branchplus2 WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", (info.Id ?? "").Trim());
            cmd.Parameters.AddWithValue("@on", oldName ?? "");
            cmd.Parameters.AddWithValue("@nn", newName ?? "");
            cmd.Parameters.AddWithValue("@op", oldPresident ?? "");
            cmd.Parameters.AddWithValue("@np", info.President ?? "");
            cmd.Parameters.AddWithValue("@nb", info.BusinessNumber ?? "");
            cmd.Parameters.AddWithValue("@nc", info.CellPhone ?? "");
            cmd.Parameters.AddWithValue("@nph", info.Phone ?? "");
            cmd.Parameters.AddWithValue("@ne", info.Email ?? "");
            cmd.Parameters.AddWithValue("@na", info.Address ?? "");
            cmd.Parameters.AddWithValue("@nbi", info.BirthDate ?? "");
            cmd.Parameters.AddWithValue("@nbt", info.BusinessType ?? "");
            cmd.Parameters.AddWithValue("@nac", info.BankAccount ?? "");
            return await cmd.ExecuteNonQueryAsync() > 0;
        }
        catch (Exception) { return false; }
    }

    // ════════════════════════════ 인증 PC 초기화 ════════════════════════════

    /// <summary>
    /// 인증번호를 보내기 전 본인 확인 — 아이디·대표자·비밀번호·사업자번호, 그리고 받을 곳(target)이
    /// 등록된 이메일(bySms 면 휴대폰)인지. 관리자 계정은 이메일만 본다.
    /// 'lot' 지점은 등록된 매장 IP(ip)에서만, 'block' 지점은 관리자만 초기화한다.
    /// </summary>
    public async Task<ResetVerify> VerifyPcResetInfoAsync(string id, string president, string pw, string bizNo, string target, bool bySms, string ip)
    {
        var a = await ResetRowAsync(id);
        if (a == null) return ResetVerify.NoAccount;
        var lockCheck = LotCheck(a, ip);
        if (lockCheck != ResetVerify.Ok) return lockCheck;
        if (!a.IsAdmin)
        {
            var who = IdentityCheck(a, president, pw, bizNo);
            if (who != ResetVerify.Ok) return who;
        }
        if (bySms && !a.IsAdmin)
        {
            if (Digits(a.Cell).Length == 0) return ResetVerify.NoPhoneRegistered;
            return Digits(a.Cell) == Digits(target) ? ResetVerify.Ok : ResetVerify.WrongPhone;
        }
        if (!a.Email.Contains('@')) return ResetVerify.NoEmailRegistered;
        return string.Equals(a.Email, (target ?? "").Trim(), StringComparison.OrdinalIgnoreCase) ? ResetVerify.Ok : ResetVerify.WrongEmail;
    }

    /// <summary>
    /// 인증 PC 초기화. isAdmin 은 권한이 admin 인 계정에만 통한다(본인 확인은 이메일 인증으로 대신).
    /// 그 밖에는 대표자·비밀번호·사업자번호가 모두 맞아야 한다. 하루 ResetsPerDay 번까지.
    /// </summary>
    public async Task<ResetVerify> RequestPcResetAsync(string id, string president, string pw, string bizNo, bool isAdmin)
    {
        var a = await ResetRowAsync(id);
        if (a == null) return ResetVerify.NoAccount;
        bool asAdmin = isAdmin && a.IsAdmin;
        if (!asAdmin)
        {
            if (a.ResetLock == "block") return ResetVerify.BlockedFramLot;
            var who = IdentityCheck(a, president, pw, bizNo);
            if (who != ResetVerify.Ok) return who;
        }
        if (await GetPcResetRemainingTodayAsync(a.Id) <= 0) return ResetVerify.Limit;
        await ResetBindingAsync(a, asAdmin, "");
        return ResetVerify.Ok;
    }

    /// <summary>
    /// 인증 초기화 창의 [인증 초기화] — 본인 확인에 더해 code 가 이 지점의 등록 이메일·휴대폰으로
    /// 최근 CodeMinutes 분 안에 보낸 PC 초기화 인증번호여야 한다(한 번 쓰면 끝).
    /// </summary>
    public async Task<PcResetResult> RequestPcIpResetAsync(string id, string president, string pw, string code, string bizNo)
    {
        if (string.IsNullOrWhiteSpace(code)) return new PcResetResult(false, "인증번호를 먼저 받아 확인해 주세요.");
        var a = await ResetRowAsync(id);
        if (a == null) return new PcResetResult(false, "등록되어 있는 아이디가 없습니다. 아이디를 다시 확인해 주세요.");
        if (a.ResetLock == "block") return new PcResetResult(false, "이 지점은 인증 초기화를 관리자가 직접 처리하고 있습니다.\n전화 주시면 바로 도와드리겠습니다.");
        var who = IdentityCheck(a, president, pw, bizNo);
        if (who != ResetVerify.Ok)
            return new PcResetResult(false, who switch
            {
                ResetVerify.WrongPresident => "등록되어 있는 대표자 이름과 다릅니다.",
                ResetVerify.WrongPw => "등록되어 있는 비밀번호와 다릅니다.",
                _ => "등록되어 있는 사업자번호와 다릅니다.",
            });
        using var conn = await OpenAsync();
        int codeIdx;
        using (var cmd = new SqlCommand(
            "SELECT TOP 1 idx FROM verify_code WHERE code = @c AND purpose = @p AND used_at IS NULL AND at >= @since " +
            "AND (target = @email OR target = @cell) ORDER BY idx DESC", conn))
        {
            cmd.Parameters.AddWithValue("@c", code.Trim());
            cmd.Parameters.AddWithValue("@p", "pcreset");
            cmd.Parameters.AddWithValue("@since", DateTime.Now.AddMinutes(-CodeMinutes));
            cmd.Parameters.AddWithValue("@email", a.Email.Length > 0 ? a.Email : "\u0001");
            cmd.Parameters.AddWithValue("@cell", Digits(a.Cell).Length > 0 ? Digits(a.Cell) : "\u0001");
            var v = await cmd.ExecuteScalarAsync();
            if (v == null || v is DBNull) return new PcResetResult(false, "인증번호가 맞지 않거나 유효시간(10분)이 지났습니다.\n인증번호를 다시 받아 주세요.");
            codeIdx = Convert.ToInt32(v);
        }
        if (await GetPcResetRemainingTodayAsync(a.Id) <= 0)
            return new PcResetResult(false, $"오늘 인증 초기화를 이미 {ResetsPerDay}회 사용했습니다. 내일 다시 해 주세요.");
        using (var used = new SqlCommand("UPDATE verify_code SET used_at = GETDATE() WHERE idx = @i", conn))
        {
            used.Parameters.AddWithValue("@i", codeIdx);
            await used.ExecuteNonQueryAsync();
        }
        await ResetBindingAsync(a, false, "");
        return new PcResetResult(true, "인증이 초기화되었습니다.\n새 PC에서 로그인하시면 그 PC가 자동으로 등록됩니다.");
    }

    /// <summary>오늘 남은 인증 초기화 횟수. 알 수 없으면 -1.</summary>
    public async Task<int> GetPcResetRemainingTodayAsync(string id)
    {
        try
        {
            using var conn = await OpenAsync();
            using var cmd = new SqlCommand("SELECT COUNT(*) FROM pc_reset_log WHERE branch_id = @id AND at >= @today", conn);
            cmd.Parameters.AddWithValue("@id", (id ?? "").Trim());
            cmd.Parameters.AddWithValue("@today", DateTime.Today);
            return Math.Max(0, ResetsPerDay - Convert.ToInt32(await cmd.ExecuteScalarAsync()));
        }
        catch (Exception) { return -1; }
    }

    /// <summary>인증번호 발송·확인 기록(result: sent | failed | verified). 기다리지 않는 호출용 — 실패는 삼킨다.</summary>
    public async Task LogVerifyAsync(string? branchId, string target, string channel, string purpose, string result)
    {
        try
        {
            using var conn = await OpenAsync();
            using var cmd = new SqlCommand(
                "INSERT INTO verify_log (at, branch_id, target, channel, purpose, result) VALUES (GETDATE(), @b, @t, @c, @p, @r)", conn);
            cmd.Parameters.AddWithValue("@b", branchId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@t", Cut(target ?? "", 100));
            cmd.Parameters.AddWithValue("@c", channel ?? "");
            cmd.Parameters.AddWithValue("@p", purpose ?? "");
            cmd.Parameters.AddWithValue("@r", result ?? "");
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception) { }
    }

    private sealed class ResetRow
    {
        public string Id = "", President = "", Plain = "", Hash = "", BizNo = "", Email = "", Cell = "", Mac = "", Ip = "", ResetLock = "";
        public bool IsAdmin;
    }

    private static async Task<ResetRow?> ResetRowAsync(string id)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand(
            "SELECT id, ISNULL(branch_president,''), ISNULL(branch_pass,''), ISNULL(pass_hash,''), ISNULL(branch_bizno,''), ISNULL(branch_email,''), " +
            "       ISNULL(branch_cellphone,''), ISNULL(branch_mac,''), ISNULL(branch_ip2,''), ISNULL(reset_lock,''), ISNULL(branch_grant,'') " +
            "FROM branchplus2 WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", (id ?? "").Trim());
        using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        return new ResetRow
        {
            Id = r.GetString(0).Trim(), President = r.GetString(1).Trim(), Plain = r.GetString(2), Hash = r.GetString(3),
            BizNo = r.GetString(4), Email = r.GetString(5).Trim(), Cell = r.GetString(6), Mac = r.GetString(7), Ip = r.GetString(8).Trim(),
            ResetLock = r.GetString(9).Trim().ToLowerInvariant(),
            IsAdmin = r.GetString(10).IndexOf("admin", StringComparison.OrdinalIgnoreCase) >= 0,
        };
    }

    private static ResetVerify LotCheck(ResetRow a, string ip)
    {
        if (a.ResetLock == "block" && !a.IsAdmin) return ResetVerify.BlockedFramLot;
        if (a.ResetLock == "lot" && a.Ip.Length > 0 && a.Ip != (ip ?? "").Trim()) return ResetVerify.OutOfFramLot;
        return ResetVerify.Ok;
    }

    private static ResetVerify IdentityCheck(ResetRow a, string president, string pw, string bizNo)
    {
        if (a.President.Length == 0 || a.President != (president ?? "").Trim()) return ResetVerify.WrongPresident;
        if (!PasswordMatches(a.Plain, a.Hash, pw ?? "")) return ResetVerify.WrongPw;
        if (Digits(a.BizNo).Length == 0 || Digits(a.BizNo) != Digits(bizNo)) return ResetVerify.WrongBizNo;
        return ResetVerify.Ok;
    }

    // 인증 PC·IP 를 비운다 — 다음 로그인한 PC 가 새로 등록된다. 로그인 제한 표식(branch_mac='1')은 그대로 둔다.
    private static async Task ResetBindingAsync(ResetRow a, bool byAdmin, string ip)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand(
            "UPDATE branchplus2 SET branch_mac = CASE WHEN branch_mac = '1' THEN '1' ELSE '' END, branch_mac2 = '', branch_pcguid = '', branch_ip2 = '' WHERE id = @id; " +
            "INSERT INTO pc_reset_log (at, branch_id, by_admin, ip, old_mac, old_ip) VALUES (GETDATE(), @id, @adm, @ip, @om, @oi)", conn);
        cmd.Parameters.AddWithValue("@id", a.Id);
        cmd.Parameters.AddWithValue("@adm", byAdmin);
        cmd.Parameters.AddWithValue("@ip", ip ?? "");
        cmd.Parameters.AddWithValue("@om", Cut(a.Mac, 100));
        cmd.Parameters.AddWithValue("@oi", a.Ip);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// 인증 PC 가 비어 있는 지점(새 지점·인증 초기화 뒤)에 이 PC 를 등록한다. 이미 다른 PC 가 있으면 false.
    /// </summary>
    public async Task<bool> RegisterMachineAsync(string id, string mac, string pcGuid, string ip)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand(
            "UPDATE branchplus2 SET branch_mac = @m, branch_pcguid = @g, branch_ip2 = @ip " +
            "WHERE id = @id AND ISNULL(branch_mac,'') IN ('', '0') AND ISNULL(branch_mac2,'') IN ('', '0') AND ISNULL(branch_pcguid,'') = ''", conn);
        cmd.Parameters.AddWithValue("@id", (id ?? "").Trim());
        cmd.Parameters.AddWithValue("@m", Cut(mac ?? "", 100));
        cmd.Parameters.AddWithValue("@g", Cut(pcGuid ?? "", 64));
        cmd.Parameters.AddWithValue("@ip", Cut(ip ?? "", 50));
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>DB 서버가 보는 이 PC 의 주소(공인 IP). 못 읽으면 "".</summary>
    public static async Task<string> GetClientAddressAsync()
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand("SELECT CONVERT(varchar(50), CONNECTIONPROPERTY('client_net_address'))", conn);
        return (await cmd.ExecuteScalarAsync())?.ToString()?.Trim() ?? "";
    }

    // ════════════════════════════ 1:1 문의 ════════════════════════════

    public async Task InsertQnaAsync(string branchName, string cell, string phone, string email, string body, string branchId, string category, string autoAnswer)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand(
            "INSERT INTO branch_qna (reg_date, branch_id, branch_name, category, cellphone, phone, email, memo, auto_answer, state) " +
            "VALUES (GETDATE(), @id, @n, @cat, @cell, @ph, @e, @m, @auto, '')", conn);
        cmd.Parameters.AddWithValue("@id", (branchId ?? "").Trim());
        cmd.Parameters.AddWithValue("@n", (branchName ?? "").Trim());
        cmd.Parameters.AddWithValue("@cat", (category ?? "").Trim());
        cmd.Parameters.AddWithValue("@cell", (cell ?? "").Trim());
        cmd.Parameters.AddWithValue("@ph", (phone ?? "").Trim());
        cmd.Parameters.AddWithValue("@e", (email ?? "").Trim());
        cmd.Parameters.AddWithValue("@m", body ?? "");
        cmd.Parameters.AddWithValue("@auto", autoAnswer ?? "");
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>내가 보낸 문의(최신순). 아이디 없이 보낸 문의는 지점명으로 찾는다.</summary>
    public async Task<List<MyQaRow>> GetMyQnaAsync(string branchId, string branchName, int max)
    {
        var list = new List<MyQaRow>();
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand(
            "SELECT TOP (@max) inx, reg_date, ISNULL(category,''), ISNULL(memo,''), ISNULL(answer,''), answer_at, read_at " +
            "FROM branch_qna WHERE " + MineWhere(branchId, branchName) + " ORDER BY inx DESC", conn);
        cmd.Parameters.AddWithValue("@max", max);
        BindMine(cmd, branchId, branchName);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            string answer = r.GetString(4);
            list.Add(new MyQaRow(
                Convert.ToInt32(r.GetValue(0)),
                Convert.ToDateTime(r.GetValue(1)).ToString("yyyy-MM-dd HH:mm"),
                r.GetString(2),
                r.GetString(3),
                answer,
                r.IsDBNull(5) ? "" : Convert.ToDateTime(r.GetValue(5)).ToString("yyyy-MM-dd HH:mm"),
                answer.Length > 0 && r.IsDBNull(6)));
        }
        return list;
    }

    public async Task MarkQnaReadAsync(int inx)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand("UPDATE branch_qna SET read_at = GETDATE() WHERE inx = @i AND read_at IS NULL", conn);
        cmd.Parameters.AddWithValue("@i", inx);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>답변이 왔는데 아직 안 읽은 문의 수.</summary>
    public async Task<int> CountUnreadAnswersAsync(string branchId, string branchName)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand(
            "SELECT COUNT(*) FROM branch_qna WHERE " + MineWhere(branchId, branchName) + " AND ISNULL(answer,'') <> '' AND read_at IS NULL", conn);
        BindMine(cmd, branchId, branchName);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    private static string MineWhere(string branchId, string branchName)
    {
        bool id = !string.IsNullOrWhiteSpace(branchId), name = !string.IsNullOrWhiteSpace(branchName);
        if (id && name) return "(branch_id = @id OR (ISNULL(branch_id,'') = '' AND branch_name = @n))";
        if (id) return "branch_id = @id";
        if (name) return "(ISNULL(branch_id,'') = '' AND branch_name = @n)";
        return "1 = 0";
    }

    private static void BindMine(SqlCommand cmd, string branchId, string branchName)
    {
        if (!string.IsNullOrWhiteSpace(branchId)) cmd.Parameters.AddWithValue("@id", branchId.Trim());
        if (!string.IsNullOrWhiteSpace(branchName)) cmd.Parameters.AddWithValue("@n", branchName.Trim());
    }

    /// <summary>지점 소속 대리점의 메일(branch_dealer). 없으면 "" — 본사로 간다.</summary>
    public async Task<string> GetDealerEmailForBranchAsync(string branchId)
    {
        if (string.IsNullOrWhiteSpace(branchId)) return "";
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand(
            "SELECT TOP 1 ISNULL(d.email,'') FROM branch_dealer d JOIN branchplus2 b ON b.branch_ad = d.branch_ad WHERE b.id = @id", conn);
        cmd.Parameters.AddWithValue("@id", branchId.Trim());
        return ((await cmd.ExecuteScalarAsync()) as string ?? "").Trim();
    }

    /// <summary>대리점 전화번호. 없으면 "".</summary>
    public async Task<string> GetDealerContactAsync(string agency)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand("SELECT ISNULL(tel,'') FROM branch_dealer WHERE branch_ad = @a", conn);
        cmd.Parameters.AddWithValue("@a", (agency ?? "").Trim());
        return ((await cmd.ExecuteScalarAsync()) as string ?? "").Trim();
    }

    // ════════════════════════════ 모델 대장 (product_2012) ════════════════════════════

    const string ModelCols =
        "idx, ISNULL(model,''), ISNULL(company,''), ISNULL(model_gubun,''), ISNULL(memory,''), ISNULL(etc,''), ISNULL(reg_id,''), " +
        "ISNULL(reg_info,''), ISNULL(model_index,''), ISNULL(model_system,''), ISNULL(memoryver,''), ISNULL(down04,''), ISNULL(apppath,''), ISNULL(path,'')";

    // 숨김(model_system='hide') 행은 뒤로.
    const string VisibleFirst = " ORDER BY CASE WHEN ISNULL(model_system,'') = 'hide' THEN 1 ELSE 0 END, idx";

    /// <summary>모델명에 keyword 가 든 모델. scope 가 "전체" 면 숨김 행도 포함한다.</summary>
    public async Task<List<NaviModelItem>> SearchModelsFromDbAsync(string keyword, string scope = "")
    {
        var kw = (keyword ?? "").Trim();
        if (kw.Length == 0) return new List<NaviModelItem>();
        string hide = scope == "전체" ? "" : " AND ISNULL(model_system,'') <> 'hide'";
        return await ModelsAsync("SELECT " + ModelCols + " FROM product_2012 WHERE (model LIKE @k OR memory LIKE @k)" + hide + " ORDER BY model, idx",
            cmd => cmd.Parameters.AddWithValue("@k", "%" + kw + "%"));
    }

    /// <summary>
    /// 검색창 추천 — 앞머리가 맞는 모델명 먼저(byHead), 없으면 들어 있는 것, 그래도 없으면 끝 글자를
    /// 하나씩 떼며 찾는다(usedPart = 실제로 찾은 말).
    /// </summary>
    public async Task<(List<string> found, bool byHead, string usedPart)> SuggestModelsDetailedAsync(string keyword, int max)
    {
        var kw = (keyword ?? "").Trim();
        if (kw.Length == 0) return (new List<string>(), false, "");
        var head = await NamesAsync(kw + "%", max);
        if (head.Count > 0) return (head, true, kw);
        for (var part = kw; part.Length >= 2; part = part.Substring(0, part.Length - 1))
        {
            var any = await NamesAsync("%" + part + "%", max);
            if (any.Count > 0) return (any, false, part);
        }
        return (new List<string>(), false, kw);
    }

    private async Task<List<string>> NamesAsync(string pattern, int max)
    {
        var list = new List<string>();
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand(
            "SELECT TOP (@max) model FROM product_2012 WHERE model LIKE @k AND ISNULL(model_system,'') <> 'hide' GROUP BY model ORDER BY model", conn);
        cmd.Parameters.AddWithValue("@max", max);
        cmd.Parameters.AddWithValue("@k", pattern);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) if (!r.IsDBNull(0)) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>카드의 버전 파일 이름(memoryver)으로 모델 하나.</summary>
    public async Task<NaviModelItem?> FindModelByMemoryVerAsync(string memoryVer, Action<string>? log = null)
    {
        var list = await SiblingsCoreAsync(memoryVer, log);
        return list.FirstOrDefault();
    }

    /// <summary>같은 버전 파일을 쓰는 모델 모두.</summary>
    public Task<List<NaviModelItem>> FindSiblingModelsByMemoryVerAsync(string memoryVer, Action<string>? log = null) => SiblingsCoreAsync(memoryVer, log);

    private async Task<List<NaviModelItem>> SiblingsCoreAsync(string memoryVer, Action<string>? log)
    {
        var v = (memoryVer ?? "").Trim();
        if (v.Length == 0) return new List<NaviModelItem>();
        try
        {
            return await ModelsAsync("SELECT " + ModelCols + " FROM product_2012 WHERE memoryver = @v" + VisibleFirst,
                cmd => cmd.Parameters.AddWithValue("@v", v));
        }
        catch (Exception ex) { log?.Invoke("[모델 대장] '" + v + "' 조회 실패 - " + ex.Message); throw; }
    }

    /// <summary>아이나비 카드의 코드로 모델 하나 — 버전 파일(code, code.ver) 또는 제품명(memory) 이 같은 행.</summary>
    public async Task<NaviModelItem?> FindInaviModelByCodeAsync(string code, Action<string>? log = null)
    {
        var c = (code ?? "").Trim();
        if (c.Length == 0) return null;
        try
        {
            var list = await ModelsAsync("SELECT " + ModelCols + " FROM product_2012 WHERE memoryver = @c OR memoryver = @cv OR memory = @c" + VisibleFirst,
                cmd => { cmd.Parameters.AddWithValue("@c", c); cmd.Parameters.AddWithValue("@cv", VerName(c)); });
            return list.FirstOrDefault();
        }
        catch (Exception ex) { log?.Invoke("[모델 대장] 아이나비 '" + c + "' 조회 실패 - " + ex.Message); throw; }
    }

    /// <summary>모델명(그대로)으로 하나. company 를 주면 제조사도 맞아야 한다.</summary>
    public async Task<NaviModelItem?> FindModelByNameAsync(string? name, string company, Action<string>? log)
    {
        var n = (name ?? "").Trim();
        if (n.Length == 0) return null;
        bool byCompany = !string.IsNullOrWhiteSpace(company);
        var list = await ModelsAsync("SELECT " + ModelCols + " FROM product_2012 WHERE model = @n" + (byCompany ? " AND company = @c" : "") + VisibleFirst,
            cmd => { cmd.Parameters.AddWithValue("@n", n); if (byCompany) cmd.Parameters.AddWithValue("@c", company.Trim()); });
        return list.FirstOrDefault();
    }

    /// <summary>같은 버전 파일(표식)을 쓰는 모델들의 (모델명, 제품명).</summary>
    public async Task<List<(string Model, string Prod)>> GetSameMarkerSiblingsAsync(string memoryVer)
    {
        var list = new List<(string Model, string Prod)>();
        try
        {
            using var conn = await OpenAsync();
            using var cmd = new SqlCommand("SELECT ISNULL(model,''), ISNULL(memory,'') FROM product_2012 WHERE memoryver = @v", conn);
            cmd.Parameters.AddWithValue("@v", (memoryVer ?? "").Trim());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add((r.GetString(0), r.GetString(1)));
        }
        catch (Exception) { }
        return list;
    }

    /// <summary>설치한 모델 이력 한 줄.</summary>
    public async Task RecordModelHistoryAsync(string modelName, string memoryVer)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand("INSERT INTO model_history (at, model, memoryver) VALUES (GETDATE(), @m, @v)", conn);
        cmd.Parameters.AddWithValue("@m", modelName ?? "");
        cmd.Parameters.AddWithValue("@v", memoryVer ?? "");
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>대장에 없는 메모리 제보. 기다리지 않는 호출용 — 실패는 삼킨다.</summary>
    public async Task InsertUnknownMemoryAsync(string branchName, string detail)
    {
        try
        {
            using var conn = await OpenAsync();
            using var cmd = new SqlCommand("INSERT INTO unknown_memory (at, branch_name, detail) VALUES (GETDATE(), @b, @d)", conn);
            cmd.Parameters.AddWithValue("@b", branchName ?? "");
            cmd.Parameters.AddWithValue("@d", detail ?? "");
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// 최근 days 일 동안 이 지사가 설치한 모델(통합 로그 install, 성공만) — 마지막 때 순으로 max 개,
    /// 버전 파일은 모델 대장에서.
    /// </summary>
    public async Task<List<RecentModel>> GetRecentInstallModelsAsync(string id, int days, int max)
    {
        var list = new List<RecentModel>();
        using var conn = await OpenAsync();
        using (var cmd = new SqlCommand(
            "SELECT TOP (@max) target, COUNT(*), MAX(at) FROM branch_event " +
            "WHERE branch_id = @id AND kind = 'install' AND ok = 1 AND at >= DATEADD(day, -@d, SYSDATETIME()) " +
            "  AND target IS NOT NULL AND target <> '' " +
            "GROUP BY target ORDER BY MAX(at) DESC", conn))
        {
            cmd.Parameters.AddWithValue("@max", max);
            cmd.Parameters.AddWithValue("@id", (id ?? "").Trim());
            cmd.Parameters.AddWithValue("@d", days);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(new RecentModel { Name = r.GetString(0), Count = Convert.ToInt32(r.GetValue(1)), Last = r.IsDBNull(2) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(2)) });
        }
        if (list.Count == 0) return list;
        var ps = string.Join(",", list.Select((_, i) => "@n" + i));
        using (var mv = new SqlCommand("SELECT model, ISNULL(memoryver,'') FROM product_2012 WHERE model IN (" + ps + ")" + VisibleFirst, conn))
        {
            for (int i = 0; i < list.Count; i++) mv.Parameters.AddWithValue("@n" + i, list[i].Name);
            using var r = await mv.ExecuteReaderAsync();
            while (await r.ReadAsync())
                foreach (var m in list)
                    if (m.MemoryVer == null && string.Equals(m.Name, r.GetString(0), StringComparison.Ordinal)) m.MemoryVer = r.GetString(1);
        }
        return list;
    }

    // ════════════════════════════ 아이나비3D 기기 대장 ════════════════════════════

    const string Cols3d = "ISNULL(model,''), memoryver, ISNULL(code,''), ISNULL(reg_id,''), ISNULL(serial,''), ISNULL(shop_name,''), reg_date";

    // 본사 공용 아이나비 계정 — ClassifyInaviAccountAsync 가 읽을 때마다 채운다(오프라인 판정용).
    private static readonly HashSet<string> _ourInaviAccounts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>카드 UID 줄(또는 그 .ver)로 등록된 3D 기기.</summary>
    public Task<NaviModelItem?> FindInavi3dModelAsync(string uidLine, Action<string>? log) => Device3dAsync(uidLine, log);

    public Task<NaviModelItem?> GetInavi3dDeviceByVerAsync(string ver, Action<string>? log) => Device3dAsync(ver, log);

    private async Task<NaviModelItem?> Device3dAsync(string key, Action<string>? log)
    {
        var v = VerName(key);
        if (v.Length == 0) return null;
        try
        {
            using var conn = await OpenAsync();
            using var cmd = new SqlCommand("SELECT TOP 1 " + Cols3d + " FROM product_2012_3d WHERE memoryver = @v ORDER BY idx DESC", conn);
            cmd.Parameters.AddWithValue("@v", v);
            using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return null;
            return new NaviModelItem
            {
                Id = "product_2012_3d",
                ModelName = r.GetString(0),
                Company = "아이나비",
                Category = VendorCategory.Inavi,
                ModelIndex = "아이나비3D",
                MemoryVer = r.GetString(1),
                MemorySize = r.GetString(2),
                Inavi3dDonorCode = r.GetString(2),
                RegId = r.GetString(3),
            };
        }
        catch (Exception ex) { log?.Invoke("[3D 대장] '" + v + "' 조회 실패 - " + ex.Message); throw; }
    }

    /// <summary>그 3D 코드로 등록된 기기 수.</summary>
    public async Task<int> CountInavi3dDevicesByCodeAsync(string code)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand("SELECT COUNT(*) FROM product_2012_3d WHERE code = @c", conn);
        cmd.Parameters.AddWithValue("@c", (code ?? "").Trim());
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    /// <summary>새 기기를 대장에 넣는다. 같은 열쇠(.ver)가 이미 있거나 서버에 못 닿으면 false.</summary>
    public async Task<bool> InsertInavi3dDeviceAsync(string uidLine, string code, string id, string pw, string shopName, string shopPhone, Action<string>? log, string serial)
    {
        var v = VerName(uidLine);
        if (v.Length == 0) return false;
        try
        {
            using var conn = await OpenAsync();
            using (var chk = new SqlCommand("SELECT COUNT(*) FROM product_2012_3d WHERE memoryver = @v", conn))
            {
                chk.Parameters.AddWithValue("@v", v);
                if (Convert.ToInt32(await chk.ExecuteScalarAsync()) > 0) return false;
            }
            using var cmd = new SqlCommand(
                "INSERT INTO product_2012_3d (model, memoryver, code, reg_id, reg_pw, serial, shop_name, shop_phone, reg_date) " +
                "VALUES (@m, @v, @c, @id, @pw, @s, @shop, @ph, GETDATE())", conn);
            cmd.Parameters.AddWithValue("@m", "아이나비3D " + (code ?? "").Trim());
            cmd.Parameters.AddWithValue("@v", v);
            cmd.Parameters.AddWithValue("@c", (code ?? "").Trim());
            cmd.Parameters.AddWithValue("@id", (id ?? "").Trim());
            cmd.Parameters.AddWithValue("@pw", pw ?? "");
            cmd.Parameters.AddWithValue("@s", (serial ?? "").Trim());
            cmd.Parameters.AddWithValue("@shop", shopName ?? "");
            cmd.Parameters.AddWithValue("@ph", shopPhone ?? "");
            return await cmd.ExecuteNonQueryAsync() > 0;
        }
        catch (Exception ex) { log?.Invoke("[3D 대장] 넣기 실패 - " + ex.Message); return false; }
    }

    /// <summary>그 매장의 기기 줄을 고친다(offer, 계정; pw 가 비면 비밀번호는 그대로). 고친 줄 수.</summary>
    public async Task<int> UpdateInavi3dDeviceAsync(string memoryVer, string shopName, string offer, string oaId, string pw, Action<string>? log)
    {
        try
        {
            using var conn = await OpenAsync();
            bool newPw = !string.IsNullOrEmpty(pw);
            using var cmd = new SqlCommand(
                "UPDATE product_2012_3d SET offer = @o, reg_id = @id" + (newPw ? ", reg_pw = @pw" : "") +
                " WHERE memoryver = @v AND shop_name = @s", conn);
            cmd.Parameters.AddWithValue("@o", offer ?? "");
            cmd.Parameters.AddWithValue("@id", (oaId ?? "").Trim());
            if (newPw) cmd.Parameters.AddWithValue("@pw", pw);
            cmd.Parameters.AddWithValue("@v", VerName(memoryVer));
            cmd.Parameters.AddWithValue("@s", shopName ?? "");
            return await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex) { log?.Invoke("[3D 대장] 고치기 실패 - " + ex.Message); return 0; }
    }

    /// <summary>
    /// 기기 줄을 보관함(product_2012_3d_del)으로 옮긴다. forceDelete 가 아니면 그 매장(shopName)이 넣은 줄만.
    /// 옮긴 줄 수.
    /// </summary>
    public async Task<int> DeleteInavi3dDeviceAsync(string memoryVer, string shopName, Action<string>? log, bool forceDelete = false, string reason = "")
    {
        var v = VerName(memoryVer);
        if (v.Length == 0) return 0;
        try
        {
            string shopAnd = forceDelete ? "" : " AND shop_name = @s";
            using var conn = await OpenAsync();
            using var tx = conn.BeginTransaction();
            using (var copy = new SqlCommand(
                "INSERT INTO product_2012_3d_del (model, memoryver, code, reg_id, serial, shop_name, reg_date, deleted_at, reason) " +
                "SELECT model, memoryver, code, reg_id, serial, shop_name, reg_date, GETDATE(), @r FROM product_2012_3d WHERE memoryver = @v" + shopAnd, conn, tx))
            {
                copy.Parameters.AddWithValue("@r", reason ?? "");
                copy.Parameters.AddWithValue("@v", v);
                if (!forceDelete) copy.Parameters.AddWithValue("@s", shopName ?? "");
                await copy.ExecuteNonQueryAsync();
            }
            int n;
            using (var del = new SqlCommand("DELETE FROM product_2012_3d WHERE memoryver = @v" + shopAnd, conn, tx))
            {
                del.Parameters.AddWithValue("@v", v);
                if (!forceDelete) del.Parameters.AddWithValue("@s", shopName ?? "");
                n = await del.ExecuteNonQueryAsync();
            }
            tx.Commit();
            return n;
        }
        catch (Exception ex) { log?.Invoke("[3D 대장] 지우기 실패 - " + ex.Message); return 0; }
    }

    /// <summary>그 매장이 넣은 3D 기기 목록(최근 것 먼저).</summary>
    public async Task<List<Inavi3dOwned>> GetMyInavi3dDevicesAsync(string shopName, Action<string>? log)
    {
        var list = new List<Inavi3dOwned>();
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand("SELECT " + Cols3d + " FROM product_2012_3d WHERE shop_name = @s ORDER BY reg_date DESC, idx DESC", conn);
        cmd.Parameters.AddWithValue("@s", shopName ?? "");
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new Inavi3dOwned(r.GetString(0), r.GetString(1), r.GetString(4), r.GetString(3), r.IsDBNull(6) ? null : Convert.ToDateTime(r.GetValue(6))));
        return list;
    }

    /// <summary>그 카드 번호(시리얼)가 대장의 어느 계정에 붙어 있나.</summary>
    public async Task<(bool matched, string globalId)> IsTakenByAccountAsync(string cardId)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand("SELECT TOP 1 ISNULL(reg_id,'') FROM product_2012_3d WHERE serial = @c ORDER BY idx DESC", conn);
        cmd.Parameters.AddWithValue("@c", (cardId ?? "").Trim());
        var v = await cmd.ExecuteScalarAsync();
        return v is string id ? (true, id) : (false, "");
    }

    /// <summary>아이나비 계정이 본사 공용 계정(vendor_account)인가, 매장 계정인가 — 그 까닭과 함께.</summary>
    public async Task<(bool ours, string why)> ClassifyInaviAccountAsync(string account, string branchName)
    {
        var a = (account ?? "").Trim();
        using var conn = await OpenAsync();
        using (var cmd = new SqlCommand("SELECT vendor_id FROM vendor_account", conn))
        using (var r = await cmd.ExecuteReaderAsync())
        {
            var ours = new List<string>();
            while (await r.ReadAsync()) ours.Add(r.GetString(0).Trim());
            lock (_ourInaviAccounts) { _ourInaviAccounts.Clear(); foreach (var o in ours) _ourInaviAccounts.Add(o); }
        }
        if (IsOurInaviAccount(a)) return (true, "본사 공용 계정");
        using var shop = new SqlCommand(
            "SELECT SUM(CASE WHEN shop_name = @b THEN 1 ELSE 0 END), COUNT(*) FROM product_2012_3d WHERE reg_id = @a", conn);
        shop.Parameters.AddWithValue("@a", a);
        shop.Parameters.AddWithValue("@b", (branchName ?? "").Trim());
        using var s = await shop.ExecuteReaderAsync();
        int mine = 0, all = 0;
        if (await s.ReadAsync()) { mine = s.IsDBNull(0) ? 0 : Convert.ToInt32(s.GetValue(0)); all = Convert.ToInt32(s.GetValue(1)); }
        return (false, mine > 0 ? "이 매장이 등록한 계정" : all > 0 ? "다른 매장이 등록한 계정" : "대장에 없는 계정");
    }

    /// <summary>서버 없이 보는 판정 — 마지막으로 읽어 둔 본사 공용 계정 목록에 있나.</summary>
    public static bool IsOurInaviAccount(string account)
    {
        lock (_ourInaviAccounts) return _ourInaviAccounts.Contains((account ?? "").Trim());
    }

    /// <summary>
    /// 제조사 사이트 로그인 계정. 3D 대장 모델이면 그 기기 줄의 계정, 아니면 모델 행의 reg_id 로
    /// 본사 공용 계정(vendor_account). 없으면 null.
    /// </summary>
    public async Task<VendorCredential?> GetVendorCredentialsFromDbAsync(VendorCategory category, NaviModelItem model)
    {
        using var conn = await OpenAsync();
        using var cmd = model.Id == "product_2012_3d"
            ? new SqlCommand("SELECT TOP 1 ISNULL(reg_id,''), ISNULL(reg_pw,''), ISNULL(shop_name,'') FROM product_2012_3d WHERE memoryver = @k ORDER BY idx DESC", conn)
            : new SqlCommand("SELECT vendor_id, ISNULL(vendor_pw,''), ISNULL(branch_name,'') FROM vendor_account WHERE vendor_id = @k", conn);
        cmd.Parameters.AddWithValue("@k", model.Id == "product_2012_3d" ? VerName(model.MemoryVer) : (model.RegId ?? "").Trim());
        using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        return new VendorCredential { VendorId = r.GetString(0).Trim(), VendorPassword = r.GetString(1), BranchName = r.GetString(2) };
    }

    // ════════════════════════════ 기타 ════════════════════════════

    /// <summary>서버 시계(UTC) — OTP 검증용. 서버에 못 닿으면 이 PC 의 시계.</summary>
    public async Task<DateTime> GetServerUtcAsync()
    {
        try
        {
            using var conn = await OpenAsync();
            using var cmd = new SqlCommand("SELECT GETUTCDATE()", conn);
            var v = await cmd.ExecuteScalarAsync();
            return DateTime.SpecifyKind(Convert.ToDateTime(v), DateTimeKind.Utc);
        }
        catch (Exception) { return DateTime.UtcNow; }
    }

    // ---- 내부 ----

    private static async Task<SqlConnection> OpenAsync()
    {
        var conn = new SqlConnection(ConnectionString);
        try { await conn.OpenAsync(); }
        catch { conn.Dispose(); throw; }
        return conn;
    }

    private static async Task<List<NaviModelItem>> ModelsAsync(string sql, Action<SqlCommand> bind)
    {
        var list = new List<NaviModelItem>();
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand(sql, conn);
        bind(cmd);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new NaviModelItem
            {
                Id = Convert.ToString(r.GetValue(0)) ?? "",
                ModelName = r.GetString(1),
                Company = r.GetString(2),
                Category = CategoryOf(r.GetString(2)),
                ModelGubun = r.GetString(3),
                MemorySize = r.GetString(4),
                Etc = r.GetString(5),
                RegId = r.GetString(6),
                RegInfo = r.GetString(7),
                ModelIndex = r.GetString(8),
                ModelSystem = r.GetString(9),
                MemoryVer = r.GetString(10),
                Down04 = r.GetString(11),
                AppPath = r.GetString(12),
                DownloadUrl = r.GetString(13),
            });
        return list;
    }

    // product_2012.company → 갈래. 모르는 제조사는 Other.
    private static VendorCategory CategoryOf(string company)
    {
        var c = (company ?? "").Trim().ToLowerInvariant();
        if (c.Contains("현대") || c.Contains("hyundai")) return VendorCategory.Hyundai;
        if (c.Contains("기아") || c.Contains("kia")) return VendorCategory.Kia;
        if (c.Contains("제네시스") || c.Contains("genesis")) return VendorCategory.Genesis;
        if (c.Contains("아이나비") || c.Contains("inavi") || c.Contains("thinkware")) return VendorCategory.Inavi;
        if (c.Contains("지니") || c.Contains("맵피") || c.Contains("gini") || c.Contains("mappy")) return VendorCategory.GiniMappy;
        if (c.Contains("아틀란") || c.Contains("atlan")) return VendorCategory.Atlan;
        if (c.Contains("파인") || c.Contains("fine")) return VendorCategory.FineDrive;
        if (c.Contains("티맵") || c.Contains("tmap")) return VendorCategory.Tmap;
        return VendorCategory.Other;
    }

    private static string VerName(string? key)
    {
        var k = (key ?? "").Trim();
        if (k.Length == 0) return "";
        return k.EndsWith(".ver", StringComparison.OrdinalIgnoreCase) ? k : k + ".ver";
    }

    private static string Digits(string? s) => new string((s ?? "").Where(char.IsDigit).ToArray());

    private static string NormMac(string? mac) => new string((mac ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    private static string Cut(string s, int n) => s.Length > n ? s.Substring(0, n) : s;

    private static async Task<bool> SetPasswordAsync(string id, string pw)
    {
        using var conn = await OpenAsync();
        using var cmd = new SqlCommand("UPDATE branchplus2 SET pass_hash = @h, branch_pass = NULL WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@h", HashPassword(pw));
        cmd.Parameters.AddWithValue("@id", id);
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    // 비밀번호 해시: "pbkdf2$반복$소금$해시" (PBKDF2-SHA256).
    const int PbkdfIterations = 10000;

    internal static string HashPassword(string pw)
    {
        var salt = new byte[16];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
        using var kdf = new Rfc2898DeriveBytes(pw, salt, PbkdfIterations, HashAlgorithmName.SHA256);
        return $"pbkdf2${PbkdfIterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(kdf.GetBytes(32))}";
    }

    // 해시가 있으면 해시로, 없으면 옛 평문으로 본다. 둘 다 없으면 어떤 입력도 통하지 않는다.
    internal static bool PasswordMatches(string plain, string hash, string entered)
    {
        if (entered.Length == 0) return false;
        if (hash.Length > 0)
        {
            var p = hash.Split('$');
            if (p.Length != 4 || p[0] != "pbkdf2" || !int.TryParse(p[1], out var it)) return false;
            byte[] salt, want;
            try { salt = Convert.FromBase64String(p[2]); want = Convert.FromBase64String(p[3]); }
            catch (FormatException) { return false; }
            using var kdf = new Rfc2898DeriveBytes(entered, salt, it, HashAlgorithmName.SHA256);
            var got = kdf.GetBytes(want.Length);
            int diff = 0;
            for (int i = 0; i < want.Length; i++) diff |= got[i] ^ want[i];
            return diff == 0;
        }
        return plain.Length > 0 && string.Equals(plain, entered, StringComparison.Ordinal);
    }
}
