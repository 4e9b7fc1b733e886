using System;
using System.Collections.Generic;
using System.Linq;
using SlimDX;
using SlimDX.DXGI;
using SlimDX.D3DCompiler;
using SlimDX.Windows;
using SlimDX.Direct3D11;
using Resource = SlimDX.Direct3D11.Resource;
using System.Text;


namespace Lorvetro {
    /// <summary>
    /// This Class handles the scrolltext. The text is hardcoded.
    /// </summary>
    public class Scrollzor : IDisposable {
        /// <summary>
        /// Every non-space character here needs a data/font_&lt;c&gt;-1.rmsh file, or construction
        /// fails.
        /// </summary>
        private readonly string text = "vi har spacebar naa godt nyttaar til space baar";
        private IDictionary<char, Mesh> Font = new Dictionary<char, Mesh>();
        private Mesh scrollMesh = new Mesh();

        public Scrollzor() {
            SetupFont();
            var len = text.Length;
            for(var i = 0; i < len; i++) {
                char c = text[i];
                // A space only advances the pen by 5 units. A letter advances it by 15.
                if(c == ' ') { //if space 
                    scrollMesh.Translate(0, 0, -5); //move bar!
                } else {
                    // Font[c] throws for any character that SetupFont did not load.
                    scrollMesh.Append(Font[c]); //add letter
                    scrollMesh.Translate(0, 0, -15); //move mesh pointer
                }
            }
            // The reset undoes 15 units per letter and 5 per space.
            scrollMesh.Translate(0, 0, 15 * len - 10 * text.Count(c => c == ' ')); //reset pointer

        }

        public void Draw(RenderContext ctx, float time, Texture tex, Effect effect, EffectTechnique technique) {
            var modelView = Matrix.RotationY(-1.57f);
            modelView *= Matrix.RotationX(2.5700002f);
            // The offset along x grows by 0.35 per time unit, which makes the text scroll. At time
            // 0 it starts at -1.
            modelView *= Matrix.Translation(time * 0.35f - 1.0f, -0.01f, 10.0f);
            float scale = 1f;
            // The negative x scale mirrors the text. It cancels the mirror already baked into the
            // letter meshes.
            modelView *= Matrix.Scaling(-scale, scale, scale);

            scrollMesh.DrawMesh(ctx, effect, technique, tex, modelView);
        }


        /// <summary>
        /// The setup of fontset.
        /// This function loads the font by using the Unique distinct characters in the eponymous text.
        /// There is no need to lazy load them, since they are loaded per executable
        /// </summary>
        private void SetupFont() {
            var chars = text.ToArray().Distinct();
            foreach(char c in chars)
            {
                if(c != ' ') //space is handled in the render func
                    Letter(c);
            }

            Vector3 min, max;
            // All glyphs are centred using the half-extent of 'r', so the text must contain 'r'.
            // For a 2×4×1 'r' box, every glyph moves by (-1,-2,-0.5).
            Font['r'].GetBounds(out min, out max);
            float x = -(max.X - min.X) / 2.0f;
            float y = -(max.Y - min.Y) / 2.0f;
            float z = -(max.Z - min.Z) / 2.0f;

            foreach(var mesh in Font.Values) {
                mesh.Translate(x, y, z);
                // Translation runs before scaling, so the centring offset is scaled by 16 too.
                mesh.Scale(16);
            }
        }

        /// <summary>
        /// Preparing a new letter in the font dictionary;
        /// The instance simply refers to the Datafolder
        /// </summary>
        /// <param name="c"> the character </param>
        private void Letter(char c) {
            Font.Add(c, LoadLetter(c));
        }

        /// <summary>
        /// A single letter mesh is loaded and prepared for use.
        /// </summary>
        /// <param name="l"> the letter / character</param>
        /// <returns>A new mesh</returns>
        private Mesh LoadLetter(char l) {
            StringBuilder filename = new StringBuilder();
            filename.Append("data/font_");
            filename.Append(l);
            filename.Append("-1.rmsh");

            Mesh m = new Mesh(filename.ToString());
            // The mirror, rotation and second mirror reorient the glyph so the scroll runs along
            // z.
            m.Scale(-1, 1, -1);
            m.Rotate90Y();
            m.Scale(1, 1, -1);
            
            Vector3 min, max;
            m.GetBounds(out min, out max);
            // Moves the bounding-box minimum to the origin, so SetupFont's half-extent shift
            // centres each glyph.
            m.Translate(-min.X, -min.Y, -min.Z);

            return m;
        }

        /// <summary>
        /// dispose.
        /// </summary>
        public void Dispose() {
            if(this.scrollMesh != null)
                scrollMesh.Dispose();

            Font.Where(n => n.Value != null).ToList().ForEach(n => { n.Value.Dispose(); });
        }
    }
}
