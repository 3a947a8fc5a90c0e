/*
 * Port that builds reading text from a natal chart and a theme given as a string.
 */
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Application.Readings;

/// <summary>
/// プロ占断文の生成ポート。
/// </summary>
public interface IProfessionalReadingTextGenerator
{
    string Generate(NatalChart chart, string theme);
}
