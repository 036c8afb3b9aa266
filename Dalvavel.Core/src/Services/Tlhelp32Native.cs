namespace Dalvavel.Core.Services;

/// <summary>
/// kernel32 Toolhelp32(프로세스 스냅숏) 선언을 두는 자리. MainForm.AppSelfUpdate.cs가 이 이름으로 별칭을 걸어 두지만
/// 아직 쓰는 선언은 없다.
/// </summary>
public static class Tlhelp32Native
{
}
