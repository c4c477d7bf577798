using System;
using System.Collections.Generic;
using System.Linq;
using Bhaptics.Tact;

namespace TorviLor
{
    /// <summary>
    /// Turns path points (X, Y from 0 to 1) into dot points for the motor layout of a position.
    /// </summary>
    public class MappingService
    {
        /// <summary>
        /// Motor places by position; a motor's index is its place in the array.
        /// </summary>
        private readonly Dictionary<PositionType, Tuple<float, float>[]> _layouts = new Dictionary<PositionType, Tuple<float, float>[]>
        {
            // 4 columns x 5 rows, index = row * 4 + column
            [PositionType.All] = Grid(4, 5),
            [PositionType.Vest] = Grid(4, 5),
            [PositionType.VestFront] = Grid(4, 5),
            [PositionType.VestBack] = Grid(4, 5),
            [PositionType.Head] = Grid(6, 1),
            // 3 columns x 2 rows, index = row * 3 + column
            [PositionType.Left] = Grid(3, 2),
            [PositionType.Right] = Grid(3, 2),
            [PositionType.ForearmL] = Grid(3, 2),
            [PositionType.ForearmR] = Grid(3, 2),
            [PositionType.HandL] = Grid(3, 1),
            [PositionType.HandR] = Grid(3, 1),
            [PositionType.FootL] = Grid(3, 1),
            [PositionType.FootR] = Grid(3, 1)
        };

        private static Tuple<float, float>[] Grid(int columns, int rows)
        {
            var motors = new Tuple<float, float>[columns * rows];
            for (var row = 0; row < rows; row++)
            {
                for (var column = 0; column < columns; column++)
                {
                    // A single row or column sits in the middle.
                    motors[row * columns + column] = new Tuple<float, float>(
                        columns == 1 ? 0.5f : column / (columns - 1f), rows == 1 ? 0.5f : row / (rows - 1f));
                }
            }
            return motors;
        }

        /// <summary>
        /// Each point lights its MotorCount nearest motors: the nearest at the point's intensity,
        /// the others less the farther they are, down to nothing at the distance of the next
        /// motor not chosen (so values change smoothly as the point moves). Indices may repeat
        /// when points share motors.
        /// </summary>
        public List<DotPoint> GetMapping(PositionType position, List<PathPoint> points)
        {
            var motors = _layouts[position];
            var result = new List<DotPoint>();
            foreach (var point in points)
            {
                var nearest = motors
                    .Select((motor, index) => new
                    {
                        Index = index,
                        Distance = Math.Sqrt(Math.Pow(motor.Item1 - point.X, 2) + Math.Pow(motor.Item2 - point.Y, 2))
                    })
                    .OrderBy(motor => motor.Distance)
                    .ToList();
                var count = Math.Min(point.MotorCount, nearest.Count);
                var reach = (count < nearest.Count ? nearest[count].Distance : double.MaxValue) - nearest[0].Distance;
                for (var i = 0; i < count; i++)
                {
                    var weight = reach > 0 ? 1 - (nearest[i].Distance - nearest[0].Distance) / reach : 1;
                    var intensity = (int) Math.Round(point.Intensity * weight);
                    if (intensity > 0)
                    {
                        result.Add(new DotPoint(nearest[i].Index, intensity));
                    }
                }
            }
            return result;
        }
    }
}
