/*
 * Contract for loading and saving the whole mail template set as one object.
 */
namespace WesternAstroPro.Application.Operations;

public interface IMailTemplateStore
{
    MailTemplateSet Load();
    void Save(MailTemplateSet templates);
}
