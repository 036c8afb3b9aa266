using System;
using System.IO;
using Dalvavel.Core.Models;

namespace Dalvavel.Core.Services;

/// <summary>
/// 부팅카드에 "이 카드는 이 모델로 만들었다"는 글을 남기고 읽어오는 모듈.
/// 카드 루트에 mt.ini 한 장.
/// 읽을 수 없거나 모델명이 없는 글은 "모른다"로 보고 null을 돌려줌.
/// </summary>
public static class CardHistoryService
{
    public const string FileName = "mt.ini";

    /// <summary>업데이터가 작업하는 동안 true — 그때는 mt.ini를 건드리지 않음.</summary>
    public static volatile bool UpdaterRunning;

    /// <summary>OEM 직다운로드 경로 표식.</summary>
    public const string DirectHyundai = "oem:hdall";
    public const string DirectKia = "oem:kiaall";
    public const string DirectGenesis = "oem:genall";

    /// <summary>상용 직다운로드 경로 표식.</summary>
    public const string DirectCommercialHyundai = "commercial:hyundai";
    public const string DirectCommercialTata = "commercial:tdcv";

    /// <summary>이 모델의 카드 설치가 카드 파일 기록을 남기지 않는 경로인가 — OEM 직다운로드(oem:), 견본 코드 없는 iNavi 3D 등록 모델, 직다운로드 분류의 모델.</summary>
    public static bool SkipsCardFileFor(NaviModelItem? model, string direct = "")
    {
        // The oem: prefix alone decides, in any letter case, even when no model is given.
        if (direct.StartsWith("oem:", StringComparison.OrdinalIgnoreCase)) return true;
        if (model == null) return false;
        if (model.IsInavi3dRegistered && model.Inavi3dDonorCode.Trim().Length == 0) return true;
        return model.Category is VendorCategory.HdAll3D or VendorCategory.KiaAll3D or VendorCategory.GenAll3D or VendorCategory.Commercial;
    }

    /// <summary>부팅카드 루트에 이 모델의 기록을 적는다 — 없으면 쓰고, 있으면 덮어씀.
    /// 실패하면 false를 돌려줌.</summary>
    public static bool WriteHistory(string driveLetter, NaviModelItem model, string direct = "", bool pending = false, bool beforeLaunch = false, bool picked = false)
    {
        // 견본 코드 없이 iNavi 3D로 등록된 모델은 기록하지 않음. 견본 코드가 있으면 Inavi3dCode로 기록.
        string donorCode = model != null ? model.Inavi3dDonorCode.Trim() : "";
        if (model != null && model.IsInavi3dRegistered && donorCode.Length == 0) return false;
        // 파일을 카드에 남기지 않는 경로(SkipsCardFileFor와 같은 술어)는 쓰지 않음.
        if (SkipsCardFileFor(model, direct)) return false;
        // While the updater runs, only a write flagged beforeLaunch goes through.
        if (UpdaterRunning && !beforeLaunch) return false; // 업데이터 작업 중에는 쓰지 않음. beforeLaunch는 작업 시작 전의 쓰기.
        try
        {
            // Accepts "E", "E:" or "E:\" and always yields "E:\", so callers may pass any of these
            // forms.
            string root = driveLetter.TrimEnd('\\', ':') + ":\\";
            if (!Directory.Exists(root)) return false;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("[DALVAVEL]");
            // A null model gets past the checks above and throws here; the catch turns that into
            // false.
            sb.AppendLine($"Model={model!.ModelName}");
            sb.AppendLine($"Company={model.Company}");
            sb.AppendLine($"Gubun={model.ModelGubun}");
            sb.AppendLine($"Date={DateTime.Now:yyyy-MM-dd HH:mm}");
            if (direct.Length > 0) sb.AppendLine($"Direct={direct}");
            if (donorCode.Length > 0) sb.AppendLine($"Inavi3dCode={donorCode}");
            if (pending) sb.AppendLine("Pending=1");
            if (picked) sb.AppendLine("Picked=1");
            // The whole file is replaced each time and starts with a UTF-8 byte order mark.
            File.WriteAllText(Path.Combine(root, FileName), sb.ToString(), new System.Text.UTF8Encoding(true));
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>카드에 적어 둔 글을 지운다. 모델을 잡지 않았거나 카드를 떼어 냈을 때 쓴다.
    /// 글은 설치 시점의 증거일 뿐 영구 기억이 아님.</summary>
    public static bool ClearHistory(string driveRoot, Action<string>? log = null)
    {
        try
        {
            if (UpdaterRunning)
            {
                log?.Invoke("[카드기록] 업데이터가 도는 중이라 건드리지 않습니다.");
                return false;
            }
            if (string.IsNullOrWhiteSpace(driveRoot)) return false;
            // Here only trailing backslashes are trimmed, so "E:" and "E:\" both give "E:\mt.ini".
            string p = Path.Combine(driveRoot.TrimEnd('\\') + "\\", FileName);
            if (!File.Exists(p)) return false;
            File.Delete(p);
            log?.Invoke("[카드기록] 카드에 적어 둔 모델 기록(mt.ini)을 지웠습니다 - 다음에 꽂으면 다시 찾습니다.");
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke("[카드기록] 지우지 못했습니다: " + ex.Message);
            return false;
        }
    }

    public sealed class CardHistory
    {
        public string ModelName = "", Company = "", Gubun = "", Date = "", Inavi3dCode = "", Direct = "";
        public bool Pending, Picked;
    }

    public static CardHistory? ReadHistory(string driveRoot)
    {
        try
        {
            string path = Path.Combine(driveRoot, FileName);
            if (!File.Exists(path)) return null;
            var h = new CardHistory();
            foreach (string ln in File.ReadAllLines(path))
            {
                string l = ln.Trim();
                int eq = l.IndexOf('=');
                // Skips lines with no '=' or an empty key, which includes the [DALVAVEL] header;
                // sections are not checked.
                if (eq <= 0) continue;
                string k = l[..eq].Trim(), v = l[(eq + 1)..].Trim();
                // Keys match case-insensitively, unknown keys are ignored, and a repeated key
                // keeps its last value.
                switch (k.ToLowerInvariant())
                {
                    case "model": h.ModelName = v; break;
                    case "company": h.Company = v; break;
                    case "gubun": h.Gubun = v; break;
                    case "date": h.Date = v; break;
                    case "direct": h.Direct = v; break;
                    case "inavi3dcode": h.Inavi3dCode = v; break;
                    // Only the exact value 1 counts as set.
                    case "pending": h.Pending = v == "1"; break;
                    case "picked": h.Picked = v == "1"; break;
                }
            }
            // A record without a model name is treated as unknown, as is any read failure.
            return h.ModelName.Length > 0 ? h : null;
        }
        catch (Exception) { return null; }
    }
}
