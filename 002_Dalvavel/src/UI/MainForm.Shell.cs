namespace Dalvavel.UI;

public partial class MainForm
{
    /// <summary>로그인 카드 배치에 쓰는 치수 묶음(df 가 줄마다 넘겨 받는다).</summary>
    internal struct di
    {
        public int fx0, th, chkW, chkTop, chkStep, btnW;
    }

    // G1: 아직 채우지 않음 — 그룹 G1 이 진짜 동작으로 바꾼다.
    public bool PreFilterMessage(ref Message m) => false;
}
