/*
 * Routing effect resolved by id BT.EntryBorderEffect, carrying border color and width.
 */
using Xamarin.Forms;

namespace BT.ViewModels
{
    public class EntryBorderEffect : RoutingEffect
    {
        public Color BorderColor { get; set; }
        public float BorderWidth { get; set; }
        public EntryBorderEffect() : base("BT.EntryBorderEffect")
        {
        }
    }
}
