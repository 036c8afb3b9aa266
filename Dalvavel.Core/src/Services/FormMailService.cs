using System.Net;
using System.Net.Mail;
using System.Text;
using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services;

/// <summary>
/// 메일·문자 발송 — 인증번호, 1:1 문의 알림, 안내문.
/// 메일은 app_settings 의 mail_host(:mail_port, 기본 25) 로 SMTP 발송한다(mail_from, 있으면 mail_user/mail_pw).
/// 문자는 같은 메일 서버를 거쳐 "번호@sms_mail_domain" 으로 보낸다(메일→문자 게이트웨이).
/// sms_mail_domain 이 비어 있으면 문자 발송을 쓰지 않는다.
/// </summary>
public class FormMailService
{
    const string ConnectionString = "Server=db.example;Database=dalvavel24_tory;User Id=app_user;Password=<password>;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

    public enum CodeChannel { Email, Sms, Mobile }
    public enum CodePurpose { CardVerify, EmailRegister, OwnershipChange, PcReset, SignupVerify }

    /// <summary>이 세션에서 마지막으로 보낸 인증번호(보내지 못했으면 그대로). 서버 확인에 함께 넘긴다.</summary>
    public string? LastIssuedCode { get; private set; }

    private Dictionary<string, string>? _settings;

    /// <summary>인증이 한 번 쓰였다 — 다음 시도는 새 번호를 받아야 한다.</summary>
    public void InvalidateSession() => LastIssuedCode = null;

    /// <summary>문자 발송을 쓸 수 있나(sms_mail_domain 설정). cached=false 면 설정을 다시 읽는다.</summary>
    public async Task<bool> IsSmsAvailableAsync(bool cached = true)
    {
        try
        {
            var s = await SettingsAsync(!cached);
            return Get(s, "sms_mail_domain").Length > 0 && Get(s, "mail_host").Length > 0;
        }
        catch (Exception) { return false; }
    }

    public async Task<bool> SendVerifyCodeMailAsync(string to, string code, CodePurpose purpose)
    {
        string body = $"[맵토리] {PurposeText(purpose)} 인증번호는 {code} 입니다.\r\n10분 안에 입력해 주세요.\r\n\r\n본인이 요청하지 않았다면 이 메일은 지우셔도 됩니다.";
        bool sent = await SendAsync((to ?? "").Trim(), $"[맵토리] {PurposeText(purpose)} 인증번호", body);
        if (sent) await IssuedAsync((to ?? "").Trim(), code, purpose);
        return sent;
    }

    public async Task<bool> SendVerifyCodeSmsAsync(string phone, string code, CodePurpose purpose)
    {
        string digits = Digits(phone);
        bool sent = await SendSmsAsync(digits, $"[맵토리] {PurposeText(purpose)} 인증번호 {code} (10분 안에 입력)");
        if (sent) await IssuedAsync(digits, code, purpose);
        return sent;
    }

    public Task<bool> SendNoticeMailAsync(string email, string subject, string body) =>
        SendAsync((email ?? "").Trim(), subject ?? "", body ?? "");

    public Task<bool> SendNoticeSmsAsync(string cell, string text) => SendSmsAsync(Digits(cell), text ?? "");

    /// <summary>새 1:1 문의를 본사 담당 휴대폰(qna_admin_cell)에 문자로 알린다. 결과를 기다리지 않는 호출용 — 실패는 삼킨다.</summary>
    public async Task SendQnaAdminSmsAsync(string branch, string cell, string text)
    {
        try
        {
            var to = Digits(Get(await SettingsAsync(false), "qna_admin_cell"));
            if (to.Length == 0) return;
            string body = $"[1:1문의] {branch} {cell}\n{text}";
            if (body.Length > 300) body = body.Substring(0, 300);
            await SendSmsAsync(to, body);
        }
        catch (Exception) { }
    }

    /// <summary>1:1 문의를 메일로 — toEmail(담당 대리점)이 비면 본사 qna_admin_mail 로.</summary>
    public async Task<bool> SendQnaMailAsync(string branch, string cell, string phone, string email, string body, string toEmail)
    {
        try
        {
            string to = (toEmail ?? "").Trim();
            if (to.Length == 0) to = Get(await SettingsAsync(false), "qna_admin_mail");
            var sb = new StringBuilder();
            sb.AppendLine("지점/이름 : " + branch);
            sb.AppendLine("휴대폰    : " + cell);
            sb.AppendLine("사무실전화: " + phone);
            sb.AppendLine("이메일    : " + email);
            sb.AppendLine();
            sb.AppendLine(body);
            return await SendAsync(to, $"[맵토리 1:1 문의] {branch}", sb.ToString(), email);
        }
        catch (Exception) { return false; }
    }

    // ---- 내부 ----

    private static string PurposeText(CodePurpose p) => p switch
    {
        CodePurpose.PcReset => "PC 인증 초기화",
        CodePurpose.SignupVerify => "회원가입",
        CodePurpose.EmailRegister => "이메일 등록",
        CodePurpose.OwnershipChange => "지점 변경신청",
        _ => "본인 확인",
    };

    private static string Digits(string? s) => new string((s ?? "").Where(char.IsDigit).ToArray());

    private static string Get(Dictionary<string, string> s, string key) => s.TryGetValue(key, out var v) ? v.Trim() : "";

    private async Task<Dictionary<string, string>> SettingsAsync(bool reload)
    {
        if (_settings != null && !reload) return _settings;
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(
            "SELECT name, ISNULL(value,'') FROM app_settings WHERE name IN ('mail_host','mail_port','mail_from','mail_user','mail_pw','sms_mail_domain','qna_admin_mail','qna_admin_cell')", conn);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) map[r.GetString(0)] = r.GetString(1);
        _settings = map;
        return map;
    }

    private async Task<bool> SendSmsAsync(string digits, string text)
    {
        try
        {
            if (!digits.StartsWith("01") || digits.Length < 10 || digits.Length > 11) return false;
            var domain = Get(await SettingsAsync(false), "sms_mail_domain");
            if (domain.Length == 0) return false;
            return await SendAsync(digits + "@" + domain, "", text);
        }
        catch (Exception) { return false; }
    }

    private async Task<bool> SendAsync(string to, string subject, string body, string? replyTo = null)
    {
        try
        {
            if (to.Length < 3 || !to.Contains('@')) return false;
            var s = await SettingsAsync(false);
            string host = Get(s, "mail_host");
            if (host.Length == 0) return false;
            int port = int.TryParse(Get(s, "mail_port"), out var p) && p > 0 ? p : 25;
            string from = Get(s, "mail_from");
            if (from.Length == 0) from = "no-reply@" + host;
            using var msg = new MailMessage(from, to)
            {
                Subject = subject,
                Body = body,
                SubjectEncoding = Encoding.UTF8,
                BodyEncoding = Encoding.UTF8,
            };
            if (!string.IsNullOrWhiteSpace(replyTo) && replyTo!.Contains('@')) msg.ReplyToList.Add(replyTo.Trim());
            using var smtp = new SmtpClient(host, port) { Timeout = 15000, DeliveryMethod = SmtpDeliveryMethod.Network };
            string user = Get(s, "mail_user");
            if (user.Length > 0) smtp.Credentials = new NetworkCredential(user, Get(s, "mail_pw"));
            await smtp.SendMailAsync(msg);
            return true;
        }
        catch (Exception) { return false; }
    }

    // 보낸 번호를 서버에 남긴다 — 인증 초기화는 서버가 이 번호로 다시 확인한다.
    private async Task IssuedAsync(string target, string code, CodePurpose purpose)
    {
        LastIssuedCode = code;
        try
        {
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand("INSERT INTO verify_code (at, target, code, purpose) VALUES (GETDATE(), @t, @c, @p)", conn);
            cmd.Parameters.AddWithValue("@t", target.Length > 100 ? target.Substring(0, 100) : target);
            cmd.Parameters.AddWithValue("@c", code ?? "");
            cmd.Parameters.AddWithValue("@p", purpose.ToString().ToLowerInvariant());
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception) { }
    }
}
