/*
 * Builds a CopertoConfiguration from the coperto plugin's XML settings file and caches it for the
 * life of the instance. ReadCopertoConfig looks next to the host's configs directory for the first
 * folder matching _configDirectoryPrefix and deserializes its config.xml. A missing folder or file
 * yields default settings. Inactive settings give an empty configuration. Active ones are checked
 * against the host's products through IOperationService: only existing products, and section pairs
 * whose product belongs to that menu section, are kept. Each dropped entry is logged as a warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using Microsoft.Extensions.Logging;

using Brarovo.Front.Api;
using Brarovo.Front.Api.PluginSettings;

using Waiter.Shared.Network.DTO;

using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.Coperto {
    [Singleton(typeof(ICopertoRepository))]
    public class CopertoRepository : ICopertoRepository{
        private readonly IOperationService _operations;
        private readonly ILogger<CopertoRepository> _logger;

        private const string _configDirectoryPrefix = "Brarovo.Front.Api.Coperto*";

        private CopertoConfiguration _copertoConfiguration;

        public CopertoRepository(IOperationService operations) {
            _operations = operations;
            _logger = LogHost.GetLogger<CopertoRepository>();
        }

        /// <summary>
        /// Computed on first access only. Later edits to config.xml are not seen through this
        /// property.
        /// </summary>
        public CopertoConfiguration CopertoConfiguration => _copertoConfiguration ??= CreateCopertoConfiguration();

        public CopertoConfiguration CreateCopertoConfiguration() {
            var config = ReadCopertoConfig();

            if (!config.IsActive) {
                // IsActive defaults to false, so a missing folder or file ends here with both
                // lists empty.
                return new CopertoConfiguration(Array.Empty<Guid>(), Array.Empty<CopertoForSection>());
            }

            return GetValidCopertoConfiguration(config);
        }

        public CopertoConfiguration GetValidCopertoConfiguration(CopertoPluginConfig config) {
            // Example: ProductIds [A, B], where B is unknown to the host, yields [A] and one
            // warning for B.
            var copertoProductIds = config.ProductIds.Where(IsValidProduct).ToList();

            var copertoSectionIdsWithProductIds = config.SectionIdsToProductIds.Where(IsValidSectionToProduct);

            var copertoForSections = new List<CopertoForSection>();

            copertoForSections.AddRange(copertoSectionIdsWithProductIds
                .Select(Create));

            return new CopertoConfiguration(copertoProductIds, new List<CopertoForSection>(copertoForSections));
        }

        public bool IsValidProduct(Guid productId) {
            var product = _operations.TryGetProductById(productId) != null;
            if (!product) {
                _logger.LogWarning("Coperto from ProductIds with Id = {ProductId} not found", productId);
            }
            return product;
        }

        public bool IsValidSectionToProduct(CopertoPluginConfig.SectionToProduct sectionToProduct) {
            var product = _operations.TryGetProductById(sectionToProduct.ProductId);
            // Valid only when the product exists and one of the menu sections it is included in
            // has the configured SectionId. A null section list counts as not included.
            var productInSection = product != null && (_operations.TryGetIncludedInMenuSectionsByProduct(product)?.Any(x => x.Id == sectionToProduct.SectionId) ?? false);
            if(!productInSection) {
                _logger.LogWarning("Coperto from SectionIdsToProductIds with Id = {ProductId} not found", sectionToProduct.ProductId);
            }

            return productInSection;
        }

        public CopertoPluginConfig ReadCopertoConfig() {
            var configFolderPath = GetCopertoConfigPath();
            if (configFolderPath != null) {
                return DeserializeConfig(configFolderPath);
            }

            return new CopertoPluginConfig();
        }

        private static string GetCopertoConfigPath() {
            // Searches the folders beside the configs directory by going to its parent, and throws
            // if there is no parent.
            var parent = Directory.GetParent(PluginContext.Integration.GetConfigsDirectoryPath())
                       ?? throw new Exception("Cannot get configs directory");

            var configFolderPath = Directory.GetDirectories(parent.FullName, _configDirectoryPrefix).FirstOrDefault();
            return configFolderPath is null ? null : Path.Combine(configFolderPath, "config.xml");
        }

        private static CopertoPluginConfig DeserializeConfig(string configPath) {
            if (!File.Exists(configPath)) {
                return new CopertoPluginConfig();
            }

            using var reader = new StringReader(File.ReadAllText(configPath));

            // The root element must be named config. XmlSerializer ignores elements that the type
            // does not declare.
            return (CopertoPluginConfig)new XmlSerializer(typeof(CopertoPluginConfig), new XmlRootAttribute("config")).Deserialize(reader);
        }

        public static CopertoForSection Create(CopertoPluginConfig.SectionToProduct sectionToProduct) =>
            new CopertoForSection(sectionToProduct.SectionId, sectionToProduct.ProductId);
    }
}
