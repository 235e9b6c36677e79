using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Fenvera.Core.Models;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Fenvera.Models
{
    /// <summary>
    /// Класс описывающий модель отправляемых данных для списания бонусов
    /// </summary>
    public class WriteOffRequest
    {
        /// <summary>
        /// ТТ
        /// </summary>
        [JsonProperty(PropertyName = "point_of_sale")]
        public IRestaurant PointOfSale { get; set; }

        /// <summary>
        /// Данные получаемые от сервера Fenvera при гидратации
        /// </summary>
        [JsonProperty(PropertyName = "user")] 
        public User User { get; set; }

        /// <summary>
        /// Бонусный баланс списания
        /// </summary>
        [JsonProperty(PropertyName = "bonus_write_off")]
        public decimal BonusWriteOff { get; set; }
    }
}
