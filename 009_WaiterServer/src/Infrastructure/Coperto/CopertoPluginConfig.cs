/*
 * Holds the coperto plugin settings as XmlSerializer reads them from config.xml under a "config"
 * root: an on/off switch, an AdditionalCheckBeforePayment flag, plain product ids under "id"
 * items, and section-to-product pairs under "i" items.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WaiterServer.Infrastructure.Coperto {
    public sealed class CopertoPluginConfig {
        [XmlElement]
        public bool IsActive { get; set; }

        [XmlElement]
        public bool AdditionalCheckBeforePayment { get; set; }

        [XmlArrayItem(ElementName = "i")]
        public List<SectionToProduct> SectionIdsToProductIds { get; set; } = new List<SectionToProduct>();

        [XmlArrayItem(ElementName = "id")]
        public List<Guid> ProductIds { get; set; } = new List<Guid>();

        public class SectionToProduct {
            public Guid SectionId { get; set; }
            public Guid ProductId { get; set; }

            /// <summary>
            /// XmlSerializer needs this parameterless constructor to create list items.
            /// </summary>
            public SectionToProduct() {}

            public SectionToProduct(Guid sectionId, Guid productId) {
                SectionId = sectionId;
                ProductId = productId;
            }
        }
    }
}
