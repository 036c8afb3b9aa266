namespace Dalvavel.UI;

/// <summary>주 화면 디자이너가 쓰는 TextBox (별명 MTextBox).</summary>
public class MTextBox : TextBox
{
}
