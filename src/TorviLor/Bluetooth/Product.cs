using System.Collections.Generic;
using System.Linq;
using Bhaptics.Tact;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TorviLor.Bluetooth
{
    /// <summary>
    /// A kind of device and the body positions it can be worn at, the first being its default.
    /// </summary>
    public class Product
    {
        private static readonly List<Product> Products = new List<Product>
        {
            new Product("Tactot", PositionType.Vest),
            new Product("Tactosy", PositionType.ForearmL, PositionType.ForearmR),
            new Product("Tactal", PositionType.Head),
            new Product("TactosyH", PositionType.HandL, PositionType.HandR),
            new Product("TactosyF", PositionType.FootL, PositionType.FootR),
            new Product("Tactosy10", PositionType.Left, PositionType.Right)
        };

        public string Name { get; }

        [JsonProperty(ItemConverterType = typeof(StringEnumConverter))]
        public List<PositionType> CandidatePositions { get; }

        private Product(string name, params PositionType[] candidatePositions)
        {
            Name = name;
            CandidatePositions = candidatePositions.ToList();
        }

        /// <summary>
        /// The product an advertised name ("Tactosy_0002") stands for: its part before '_';
        /// null for devices that are none of ours.
        /// </summary>
        public static Product FromAdvertisedName(string name)
        {
            var productName = name.Split('_')[0];
            return Products.FirstOrDefault(product => product.Name == productName);
        }
    }
}
