namespace Dalvavel.UI;

/// <summary>주 화면 디자이너가 쓰는 ComboBox (별명 MComboBox).</summary>
public class MComboBox : ComboBox
{
}
