// Stands in for the front's plug-in API: the guest base (Brd clients) members WaiterServer (009) calls
// for loyalty: exact search by card or phone, and clients made in an edit session, stored on SubmitChanges;
// the combo offers (specifications with their groups of products, from frontdata.json); also the few members of other areas that the loyalty code needs (product category, print time of any
// order item, payment type looked up without throwing).
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Search;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Host;

namespace Brarovo.Front.Api.Data.Search
{
    public enum SearchType { Equals }

    public enum ClientFields { CardNumber, Phone }
}

namespace Brarovo.Front.Api.Data.Assortment
{
    public interface IProductCategory
    {
        Guid Id { get; }
        string Name { get; }
    }

    public partial interface IProduct
    {
        /// <summary>The product's accounting category, or null.</summary>
        IProductCategory Category { get; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public partial interface IOrderRootItem
    {
        DateTime? PrintTime { get; }
    }

    /// <summary>A combo offer: the guest picks one product of each group for the combo's price.</summary>
    public interface IComboSpecification
    {
        Guid Id { get; }
        string Name { get; }
        bool IsActive { get; }
        IReadOnlyList<IComboGroup> Groups { get; }
    }

    public interface IComboGroup
    {
        Guid Id { get; }
        string Name { get; }
        IReadOnlyList<Guid> ProductIds { get; }
    }
}

namespace Brarovo.Front.Api
{
    public partial interface IOperationService
    {
        IReadOnlyList<IClient> SearchClients(string searchValue, ICredentials credentials, SearchType searchType, ClientFields fields);
        /// <summary>Null when there is no such payment type.</summary>
        IPaymentType TryGetPaymentTypeById(Guid id);
        IReadOnlyList<IComboSpecification> GetComboSpecifications();
    }
}

namespace Brarovo.Front.Api.Editors
{
    public partial interface IEditSession
    {
        IClientStub CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated);
        void ChangeClientSurname(string surname, IClientStub client);
    }
}

namespace Brarovo.Front.Api.Host
{
    public sealed class ProductCategory : IProductCategory
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public partial class Product
    {
        public ProductCategory Category { get; set; }
        IProductCategory IProduct.Category => Category;
    }

    public sealed class ComboSpecification : IComboSpecification
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; } = true;
        public List<ComboGroup> Groups { get; set; } = new List<ComboGroup>();
        IReadOnlyList<IComboGroup> IComboSpecification.Groups => Groups;
    }

    public sealed class ComboGroup : IComboGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<Guid> ProductIds { get; set; } = new List<Guid>();
        IReadOnlyList<Guid> IComboGroup.ProductIds => ProductIds;
    }

    public partial class OperationService
    {
        public IReadOnlyList<IComboSpecification> GetComboSpecifications() =>
            _host.Data["comboSpecifications"]?.ToObject<List<ComboSpecification>>() ?? new List<ComboSpecification>();

        public IPaymentType TryGetPaymentTypeById(Guid id) => _host.PaymentTypes.FirstOrDefault(t => t.Id == id);

        public IReadOnlyList<IClient> SearchClients(string searchValue, ICredentials credentials, SearchType searchType, ClientFields fields)
        {
            if (!(credentials is Credentials)) throw new AuthenticationException("Credentials are not valid");
            lock (_host.Sync)
                return _host.Clients.Where(c => fields == ClientFields.CardNumber
                    ? c.CardNumber == searchValue
                    : c.PhoneList.Any(p => p.PhoneValue == searchValue)).ToList();
        }
    }

    public partial class EditSession
    {
        private sealed class ClientStub : IClientStub
        {
            public Guid Id { get; set; }
        }

        private readonly List<Client> _newClients = new List<Client>();
        private readonly List<Action> _clientEdits = new List<Action>();

        public IClientStub CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated)
        {
            _newClients.Add(new Client { Id = id, Name = name, CardNumber = cardNumber, PhoneList = phones ?? new List<PhoneDto>() });
            return new ClientStub { Id = id };
        }

        public void ChangeClientSurname(string surname, IClientStub client) =>
            _clientEdits.Add(() => _host.GetClient(client.Id).Surname = surname);

        /// <summary>Called by AfterSubmit: the new clients are stored, then the edits of clients applied.</summary>
        internal void SubmitClients()
        {
            lock (_host.Sync) _host.Clients.AddRange(_newClients);
            _clientEdits.ForEach(edit => edit());
        }
    }
}
