/*
 * The gender a customer or reading subject gives. Unknown is the default and stands for "not
 * given".
 */
namespace FortuneKit.Domain;

/// <summary>性別（未指定は Unknown）。</summary>
public enum Gender
{
    Unknown = 0,
    Male = 1,
    Female = 2,
}
