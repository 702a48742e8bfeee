/*
 * Label for a track element that by default shows the element's name on one line and its X and Y
 * coordinates on the next, each to one decimal place, such as "(3.0, 12.5)". The second
 * constructor takes custom text.
 */
using Composition;
using Composition.Input;
using Composition.Layers;
using Composition.Nodes;
using Composition.Text;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Tools;
using ThreeDee;
using ThreeDee.Entities;

namespace ThreeDee.Nodes
{
    public class TrackElementLabel : TextEntityNode
    {
        public TrackElementLabel(TrackElement entity, Color color, IScene scene) : 
            base(MakeText(entity), color, entity, scene) { }

        /// <summary>
        /// Static because it runs inside the constructor's base call, before the instance exists.
        /// </summary>
        private static string MakeText(TrackElement entity)
        {
            var text = entity.Name;
            text += "\n";
            text += "(" + entity.X.ToString("0.0") + ", " + entity.Y.ToString("0.0") + ")";
            return text;
        }

        public TrackElementLabel(string text, TrackElement entity, Color color, IScene scene) :
            base(text, color, entity, scene) { }
    }
}
