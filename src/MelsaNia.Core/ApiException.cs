/*
 * Maps an API status to a user message in Russian or English, keeping the number in Status.
 */
namespace MelsaNia.Core;

public sealed partial class ApiException
{
    /// <summary>
    /// Unlisted codes of 500 and up read as an outage; others, e.g. 403, give "The request was
    /// refused (403)."
    /// </summary>
    public ApiException(int status) : base(status switch {
        400 => Lang.T("Проверьте введённые данные.", "Please check what you entered."),
        401 => Lang.T("Войдите снова.", "Please sign in again."),
        404 => Lang.T("Не найдено.", "Not found."),
        409 => Lang.T("Этот слот занят другим компьютером.", "This slot is used by another computer."),
        429 => Lang.T("Слишком много попыток. Подождите немного.", "Too many attempts. Please wait a little."),
        >= 500 => Lang.T("Сервис временно недоступен.", "The service is temporarily unavailable."),
        _ => Lang.T($"Запрос отклонён ({status}).", $"The request was refused ({status}).")
    }) => Status = status;
}
