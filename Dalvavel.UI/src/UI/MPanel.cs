namespace Dalvavel.UI;

/// <summary>주 화면 디자이너가 쓰는 Panel (별명 MPanel).</summary>
public class MPanel : Panel
{
}
