using System.Collections.Generic;

namespace drarinex.shared.Sequencer
{
    /// <summary>
    /// A selectable snap interval. GetQuantize turns it into a length in beats for a given number
    /// of beats per bar.
    /// </summary>
    public class Quantize
    {
        private string _name;
        private float _value;
        private bool _multiply;

        public Quantize(string name, float value, bool multiply)
        {
            _name = name;
            _value = value;
            _multiply = multiply;
        }

        /// <summary>
        /// Name of quantization interval
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Value used in quantization interval
        /// </summary>
        public float Value
        {
            get { return _value; }
        }

        /// <summary>
        /// Value specifying whether the Value is measured in beats rather than bars
        /// </summary>
        public bool Multiply
        {
            get { return _multiply; }
        }

        /// <summary>
        /// Returns the quantize in beats, applying the calculation to beats per bar when required
        /// </summary>
        public float GetQuantize(int beatsPerBar)
        {
            // For beat-based entries the factors cancel. With 4 beats per bar and Value 0.25, the
            // result is (1/4) * (0.25 * 4) = 0.25 beats.
            if (Multiply)
            {
                float bpb = 1.0f / beatsPerBar;
                return bpb * (Value * beatsPerBar);
            }
            else
                return Value * beatsPerBar;
        }

        public override string ToString()
        {
            return _name;
        }

        public static List<Quantize> GetAll()
        {
            List<Quantize> quantizes = new List<Quantize>();
            // "none" has Value 0, so its quantize is 0 for any beats per bar.
            quantizes.Add(new Quantize("none", 0, false));
            quantizes.Add(new Quantize("quarter beat", 0.25f, true));
            quantizes.Add(new Quantize("half beat", 0.5f, true));
            quantizes.Add(new Quantize("beat", 1.0f, true));
            quantizes.Add(new Quantize("two beats", 2.0f, true));
            quantizes.Add(new Quantize("bar", 1.0f, false));
            quantizes.Add(new Quantize("two bars", 2.0f, false));
            return quantizes;
        }
    }
}
