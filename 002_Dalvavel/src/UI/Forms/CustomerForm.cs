using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

// G7: 아직 채우지 않음 — 그룹 G7 이 진짜 고객관리 창으로 채운다.
public class CustomerForm : Form
{
    public CustomerForm(CustomerCrmService crm, object? a, string? b, object? c, string d, int e, bool showAdminLauncher = false) { }
    public void StartNewCustomer() { }
    public void StartUpload() { }
}
