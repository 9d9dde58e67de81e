/*
 * Names a client capability by id, optionally with a predicate, and decides whether it is on for a
 * server. The predicate decides when present; otherwise the id must appear in the server's
 * ClientFeatures set, which is filled from configuration. Strings convert implicitly, so a feature
 * can be written as a plain id.
 */
using Renvilia.LanguageServer;
using System;

namespace Renvilia.PHP.LanguageServer.Protocol.Renvilia
{
    /// <summary>
    /// default(ClientFeature) has a null id and no predicate, so IsEnabled returns false for it.
    /// </summary>
    public struct ClientFeature
    {
        readonly string? _id;
        readonly Func<CommonLanguageServer, bool>? _predicate;

        public readonly string? Id => _id;

        public ClientFeature(string? id)
        {
            _id = id;
            _predicate = null;
        }

        public ClientFeature(string? id, Func<CommonLanguageServer, bool>? predicate)
        {
            _id = id;
            _predicate = predicate;
        }

        public static implicit operator ClientFeature(string? id) => new ClientFeature(id);

        public override string? ToString() => Id;

        public bool IsEnabled(ILanguageServer server)
        {
            // The server must be a CommonLanguageServer; any other ILanguageServer throws
            // InvalidCastException here.
            var commonServer = (CommonLanguageServer)server;

            if (_predicate != null) return _predicate(commonServer);

            // A null id is never enabled; ClientFeatures ignores case, so "Foo" matches a
            // client-sent "foo".
            return Id != null && commonServer.ClientFeatures.Contains(Id);
        }
    }
}
