/*
 * Turns the connector's KeepSelectedItems flag on while a using block runs and off when it is
 * disposed.
 */
using System;

namespace Autodesk.Civil.Brirono
{
    class KeepSelectedItemsState : IDisposable
    {
        readonly DwgConnector connector;
        public KeepSelectedItemsState(DwgConnector _connector)
        {
            connector = _connector;
            connector.KeepSelectedItems = true;
        }
        public void Dispose()
        {
            // Sets false rather than the previous value, so an inner scope also clears an outer
            // one.
            connector.KeepSelectedItems = false;
        }
    }
}
