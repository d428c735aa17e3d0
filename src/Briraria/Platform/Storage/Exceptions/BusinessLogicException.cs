namespace Briraria.Platform.Storage.Exceptions;

/// <summary>
/// Ошибка бизнес-логики, текст которой можно показать пользователю
/// </summary>
public class BusinessLogicException : Exception
{
    public BusinessLogicException(string message) : base(message)
    {
    }

    public BusinessLogicException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
