using WaiterServer.Application.Integrations.Card5.Responses;

namespace WaiterServer.Application.Integrations.Card5.Entities
{
    /// <summary>
    /// Сущность Гостя карты 5
    /// </summary>
    public class Card5Client
    {
        /// <summary>
        /// Имя
        /// </summary>
        public string FirstName { get; set; }

        /// <summary>
        /// Фамилия
        /// </summary>
        public string SecondName { get; set; }

        /// <summary>
        /// Номер телефона
        /// </summary>
        public string Phone { get; set; }

        /// <summary>
        /// Номер карты
        /// </summary>
        public string CardNumber { get; set; }

        /// <summary>
        /// Leaves every property null.
        /// </summary>
        public Card5Client()
        {
            
        }
        
        /// <summary>
        /// Создает пользователя на основе результата авторизации
        /// </summary>
        /// <param name="authorizeResult">Результат авторизации</param>
        public Card5Client(AuthorizeResult authorizeResult)
        {
            // UserData must not be null. Name maps to FirstName and LastName to SecondName.
            FirstName = authorizeResult.UserData.Name;
            SecondName = authorizeResult.UserData.LastName;
            Phone = authorizeResult.UserData.Phone;
            // Only the authorization result carries a card number.
            CardNumber = authorizeResult.CardNumber;
        }
        
        /// <summary>
        /// Создает пользователя на основе ответа с продвинутого сервера
        /// </summary>
        /// <param name="cardAdvancedResult">Ответ с продвинутого сервера</param>
        public Card5Client(CardAdvancedResult cardAdvancedResult)
        {
            // CardNumber stays null here, because the Advanced response has no card number.
            FirstName = cardAdvancedResult.FirstName;
            SecondName = cardAdvancedResult.LastName;
            Phone = cardAdvancedResult.Phone;
        }
    }
}
