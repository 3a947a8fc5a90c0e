/*
 * Contract for loading and saving the whole mail template set as one object.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WesternAstroPro.Application.Operations;

public interface IMailTemplateStore
{
    MailTemplateSet Load();
    void Save(MailTemplateSet templates);
}
