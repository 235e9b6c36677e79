/*
 * Builds domain Section objects from the front's restaurant sections. It keeps only sections that
 * have at least one table and belong to the host terminal group. Each kept section then gets its
 * fiscal-cheque-before-payment flag from the preview features, whose implementation depends on the
 * front version.
 */
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Organization.Sections;
using WaiterServer.Application.Factories;
using WaiterServer.Application.PreviewFeatures;
using Waiter.Shared.Domain;

namespace WaiterServer.Application.Sections
{
	[Transient(typeof(ISectionsRepository))]
	public class SectionsRepository : ISectionsRepository
	{
		private readonly IOperationService _operations;
		private readonly IPreviewFeatures _previewFeatures;
		
		public SectionsRepository(IOperationService operations, IPreviewFeatures previewFeatures)
		{
			_operations = operations;
			_previewFeatures = previewFeatures;
		}

		public IReadOnlyList<Section> GetSections() =>
			_operations.GetRestaurantSections()
				.Where(SectionContainsTables)
				.Where(BelongsToCurrentTerminalsGroup)
				.Select(CreateSection)
				.ToList();

		private static bool SectionContainsTables(IRestaurantSection section)
		{
			return section.Tables.Count > 0;
		}

		private bool BelongsToCurrentTerminalsGroup(IRestaurantSection section)
		{
			// The host terminal group is fetched again for every section compared.
			return section.TerminalsGroup.Id == _operations.GetHostTerminalsGroup().Id;
		}
		
		private Section CreateSection(IRestaurantSection restaurantSection)
		{
			var section = SectionFactory.Create(restaurantSection, _operations);
			// The factory does not set this flag, so it is assigned here per section id.
			section.FiscalChequeBeforePaymentEnabled = _previewFeatures.IsFiscalChequeBeforePaymentEnabled(restaurantSection.Id);

			return section;
		}
	}
}
