using System;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Editor.Formatter.Css
{
    // avoid loading entire System.Linq just for single ganeric usage
    internal sealed class TypeHandlerRegistry<TTypeHandler> where TTypeHandler : class
    {
        /// <summary>
        /// Handlers are kept per exact type, in registration order; lookups match by reference
        /// equality on Type.
        /// </summary>
        private readonly List<(Type type, List<TTypeHandler> handlers)> _typeHandlers;
        /// <summary>
        /// Per queried type, the handlers of that type and all its base types, base-most first;
        /// rebuilt lazily after any registration.
        /// </summary>
        private readonly List<(Type type, IReadOnlyList<TTypeHandler> handlers)> _combinedHandlersCache;

        internal TypeHandlerRegistry()
        {
            _typeHandlers = new List<(Type type, List<TTypeHandler> handlers)>();
            _combinedHandlersCache = new List<(Type type, IReadOnlyList<TTypeHandler> handlers)>();
        }

        /// <summary>
        /// Duplicate registrations are not filtered, so registering the same handler twice makes it
        /// run twice. Always returns true.
        /// </summary>
        internal bool RegisterHandler(Type type, TTypeHandler handler)
        {
            List<TTypeHandler> handlers = null;

            // Find the appropriate handlers list for the specified type
            for (int i = 0; i < _typeHandlers.Count; i++)
            {
                if (_typeHandlers[i].type == type)
                {
                    handlers = _typeHandlers[i].handlers;
                    break;
                }
            }

            // If a new type has been specified, add a new handlers list for it
            if (handlers == null)
            {
                handlers = new List<TTypeHandler>();
                _typeHandlers.Add((type, handlers));
            }

            handlers.Add(handler);

            // Invalidate the cache as the configuration has changed
            _combinedHandlersCache.Clear();

            return true;
        }

        /// <summary>
        /// Returns handlers for the type and its base chain, base-most type first, each group in
        /// registration order. Never returns null.
        /// </summary>
        internal IReadOnlyList<TTypeHandler> GetHandlers(Type type)
        {
            IReadOnlyList<TTypeHandler> result = null;

            // Check to see if a combined handlers list exists
            for (int i = 0; i < _combinedHandlersCache.Count; i++)
            {
                if (_combinedHandlersCache[i].type == type)
                {
                    result = _combinedHandlersCache[i].handlers;
                    break;
                }
            }

            // If a combined hanlders list doesn't exist for the specified type, build one.
            // We need to build this combined list to matain the original order of the handlers over different
            // item types. For e.g. we need to make it's possible to call all handlers for WhiteSpace first and
            // then all for Parenthesis within WhiteSpace (which is based on Parenthesis).
            if (result == null)
            {
                List<TTypeHandler> combinedHandlers = null;

                // Go through the current type and all its base types
                // For e.g. if matching item is MediaQuery then this looks for handlers registered for 
                // MediaQueryexpr, MediaExpr and ParseItem
                for (Type currentType = type; currentType != null; currentType = currentType.BaseType)
                {
                    for (int i = 0; i < _typeHandlers.Count; i++)
                    {
                        if (_typeHandlers[i].type == currentType)
                        {
                            if (combinedHandlers == null)
                            {
                                combinedHandlers = new List<TTypeHandler>();
                            }

                            // Walking from derived to base while inserting at the front puts
                            // base-type handlers ahead of derived ones, e.g. ParseItem's handlers,
                            // then MediaExpr's, then MediaQuery's.
                            combinedHandlers.InsertRange(0, _typeHandlers[i].handlers);
                        }
                    }
                }

                // A object not in our cache, and also no handlers for it.
                // add an empty list to cache so that the search doesn't need to rerun
                result = combinedHandlers ?? (IReadOnlyList<TTypeHandler>)Array.Empty<TTypeHandler>();

                // Cache the new combined handlers list for the type
                _combinedHandlersCache.Add((type, result));
            }
            return result;
        }
    }
}
