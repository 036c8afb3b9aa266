namespace Dalvavel.UI;

/// <summary>주 화면 디자이너가 쓰는 Button (별명 MButton).</summary>
public class MButton : Button
{
}
