/*
 * Base for admin controllers: Context must be assigned before Context or Request is read, or an
 * InvalidOperationException is thrown.
 */
using Nancy;
using System;

namespace WaiterServer.SelfHost.WebAdmin.SeedWork
{
    public abstract class WebAdminController
    {
        public Request Request => Context.Request;

        private NancyContext _nancyContext;

        public NancyContext Context
        {
            get => _nancyContext ?? throw new InvalidOperationException("NancyContext does not exist.");
            set => _nancyContext = value;
        }
    }
}
