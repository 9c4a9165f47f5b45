namespace Fenlavia.Desktop.Shared;

public enum AppLang
{
    Kor = 0,
    Eng = 1,
}
