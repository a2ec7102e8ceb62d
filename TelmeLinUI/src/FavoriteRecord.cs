/*
 * Declares an internal DirectoryRecord subclass that adds no members and only calls the base
 * constructor.
 */
using System.Web;
using Proxy;
using VD.Core;
using VD.Core.Common;
using VD.Core.DVDBurning;
using Settings = VD.Core.Settings;

namespace TelmeLin.UI
{
    internal class FavoriteRecord : DirectoryRecord
    {
        public FavoriteRecord() : base() { }
    }
}
