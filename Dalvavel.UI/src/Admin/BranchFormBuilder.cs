/*
 * Loads the application-form image embedded in the assembly and lists the branch values to draw on
 * it, each at a fixed numeric position. The template and the field list are produced separately,
 * and both are meant for ApplicationFormViewer.
 */
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.Admin;

/// <summary>
/// 신청서 한 장을 그리는 법.
///
/// 양식 이미지 위에 정해진 좌표로 지점 정보를 놓습니다.
/// 발행일자 자리에는 가입일을 씁니다.
/// </summary>
internal static class BranchFormBuilder
{
    /// <summary>
    /// 신청서 양식 이미지(포함된 리소스 cms_form.jpg)를 읽습니다.
    /// </summary>
    public static Image LoadTemplate()
    {
        // This must match the manifest resource name exactly. When no resource has this name, the
        // exception text lists every name the assembly has.
        const string res = "Dalvavel.UI.Resources.cms_form.jpg";
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        using Stream s = asm.GetManifestResourceStream(res)
            ?? throw new InvalidOperationException(
                "신청서 양식 이미지를 찾지 못했습니다.\n찾은 이름: " + res + "\n"
                + "이 파일(" + asm.GetName().Name + ")에 들어 있는 것: "
                + string.Join(", ", asm.GetManifestResourceNames()));
        return UiImage.Load(s);
    }

    public static List<ApplicationFormViewer.Field> Build(BranchInfo info, string id)
    {
        // Branch and president names go through NewNameOf. pres appears three times on the form
        // and the join date twice.
        string name = AdminBranchService.NewNameOf(info.BranchName);
        string pres = AdminBranchService.NewNameOf(info.President);
        string regDate = info.RegDate;

        return new List<ApplicationFormViewer.Field>
        {
            new(2160,  1440, 2175, name),
            new(6360,  1440, 2295, info.BusinessNumber),
            new(2160,  1920, 2175, pres),
            new(6360,  1920, 2295, Phone(info)),
            new(2160,  2520, 6495, info.Address),
            new(2160,  4680, 2295, regDate),
            new(2160,  5280, 6300, info.BankAccount),
            new(2160,  5760, 2295, pres),
            new(6360,  5760, 2295, info.BusinessType),
            new(2160,  6360, 2295, id),
            new(6360,  6360, 2295, info.BirthDate),
            new(5640,  7800, 3015, regDate),
            new(7080,  8160, 1335, pres),
        };
    }

    /// <summary>
    /// Uses the cell phone number and falls back to the landline only when the cell phone is empty.
    /// </summary>
    static string Phone(BranchInfo info) => info.CellPhone.Length > 0 ? info.CellPhone : info.Phone;
}
