// Stands in for Microsoft.Office.Core (office.dll, part of the Office host program, not available here):
// the artistic effects of a picture fill (PowerPoint's FillFormat.PictureEffects), kept in order with
// their parameters; the PowerPoint stand-in's renderer applies blur, brightness/contrast and saturation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Core
{
    internal sealed class PictureEffectData
    {
        public MsoPictureEffectType Type;
        public bool Visible = true;
        public Dictionary<int, object> Values = new Dictionary<int, object>();

        public PictureEffectData Clone() => new PictureEffectData { Type = Type, Visible = Visible, Values = new Dictionary<int, object>(Values) };
    }

    /// <summary>Artistic effects of a picture (kept in order; the renderer applies blur, brightness/contrast and saturation).</summary>
    public partial class PictureEffects : IEnumerable
    {
        private readonly List<PictureEffectData> _effects;

        internal PictureEffects(List<PictureEffectData> effects) { _effects = effects; }

        public int Count => _effects.Count;

        [IndexerName("_Default")]
        public PictureEffect this[int Index] => Item(Index);

        /// <summary>
        /// An index outside 1..Count throws ArgumentOutOfRangeException here; through interop,
        /// Office's error arrives as a COMException.
        /// </summary>
        public PictureEffect Item(int Index) => new PictureEffect(_effects, _effects[Index - 1]);

        public PictureEffect Insert(MsoPictureEffectType EffectType, int Position = -1)
        {
            var e = new PictureEffectData { Type = EffectType };
            if (Position < 1 || Position > _effects.Count) _effects.Add(e);
            else _effects.Insert(Position - 1, e);
            return new PictureEffect(_effects, e);
        }

        public void Delete(int Index = -1) => _effects.RemoveAt(Index < 1 ? _effects.Count - 1 : Index - 1);

        public IEnumerator GetEnumerator() => _effects.Select(e => new PictureEffect(_effects, e)).ToList().GetEnumerator();
    }

    public partial class PictureEffect
    {
        private readonly List<PictureEffectData> _effects;
        private readonly PictureEffectData _effect;

        internal PictureEffect(List<PictureEffectData> effects, PictureEffectData effect) { _effects = effects; _effect = effect; }

        public MsoPictureEffectType Type => _effect.Type;
        public MsoTriState Visible { get => _effect.Visible ? MsoTriState.msoTrue : MsoTriState.msoFalse; set => _effect.Visible = value != MsoTriState.msoFalse; }
        public int Position => _effects.IndexOf(_effect) + 1;
        public EffectParameters EffectParameters => new EffectParameters(_effect);

        public void Delete() => _effects.Remove(_effect);
    }

    public partial class EffectParameters : IEnumerable
    {
        private readonly PictureEffectData _effect;

        internal EffectParameters(PictureEffectData effect) { _effect = effect; }

        /// <summary>
        /// Count is at least two whatever the effect type here; in Office it is the number of
        /// parameters that the effect type has.
        /// </summary>
        public int Count => Math.Max(2, _effect.Values.Count);

        [IndexerName("_Default")]
        public EffectParameter this[object Index] => Item(Index);

        public EffectParameter Item(object Index) => new EffectParameter(_effect, Convert.ToInt32(Index));

        public IEnumerator GetEnumerator() => Enumerable.Range(1, Count).Select(i => new EffectParameter(_effect, i)).GetEnumerator();
    }

    public partial class EffectParameter
    {
        private readonly PictureEffectData _effect;
        private readonly int _index;

        internal EffectParameter(PictureEffectData effect, int index) { _effect = effect; _index = index; }

        /// <summary>
        /// Parameters are only numbered here, while Office gives each effect's parameters their own
        /// names.
        /// </summary>
        public string Name => "Parameter" + _index;

        public dynamic Value
        {
            get => _effect.Values.TryGetValue(_index, out object v) ? v : 0f;
            set => _effect.Values[_index] = value;
        }
    }
}
