/*
 * Rescales haptic project data and remaps vest path points for a rotated view. ConvertTo works on
 * a JSON deep copy of the project. On that copy it multiplies effect, dot-feedback and path-point
 * times by a duration factor, and point intensities by an intensity factor capped at 1. TryApply
 * handles single path points: non-vest positions go straight into per-position lists. VestFront
 * and VestBack points go through ConvertWithOption, which shifts Y, turns X into a spot on an
 * eight-unit ring, and lets Backward split the point into front and back shares.
 */
using System;
using System.Collections.Generic;
using Bhaptics.Tact;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TorviLor.Designer
{
    public static class DesignerHelper
    {
         /// <summary>
        /// Project 타입의 인스턴스를 Scale 옵션 설정에 맞게 변형시킵니다.
        /// </summary>
         public static Project ConvertTo(Project project, ScaleOption option) 
        {
            // Project 타입의 인스턴스를 카피 합니다.
            var newProject = DeepCopy(project);

            // 프로젝트내 각각의 트랙을 순회합니다.
            foreach (var track in newProject.Tracks)
            {
                // A null Effects list is skipped, but Modes, Feedback and the dot-mode PointList
                // are read without null checks and must be present.
                if (track.Effects != null)
                {
                    foreach (var effect in track.Effects)
                    {
                        // duration을 곱합니다
                        effect.OffsetTime = (int)(option.Duration * effect.OffsetTime);
                        // Casting to int truncates toward zero: Duration 1.5 on StartTime 101
                        // gives 151.5 and stores 151.
                        effect.StartTime = (int)(option.Duration * effect.StartTime);

                        // Every mode other than DOT_MODE is handled as path mode and reads
                        // PathMode.Feedback.
                        foreach (var mode in effect.Modes.Values)
                        {
                            // dot mode와 path mode는 Json 구조상 차이가 있으므로 처리를 구분합니다
                            if (mode.Mode == FeedbackMode.DOT_MODE)
                            {
                                foreach (var item in mode.DotMode.Feedback)
                                {
                                    item.StartTime = (int)(option.Duration * item.StartTime);
                                    item.EndTime = (int)(option.Duration * item.EndTime);

                                    // Example: an option Intensity of 2.0 turns a point intensity
                                    // of 0.7 into 1.4, which Min caps at 1.0.
                                    foreach (var point in item.PointList)
                                    {
                                        // 곱한 결과가 1보다 크지 않도록 Min 로직이 추가됩니다.
                                        point.Intensity = Math.Min(1.0f, option.Intensity * point.Intensity);
                                    }

                                }
                            }
                            else
                            {
                                foreach (var item in mode.PathMode.Feedback)
                                {
                                    if (item.PointList != null)
                                    {
                                        foreach (var point in item.PointList)
                                        {
                                            point.Time = (int)(option.Duration * point.Time);

                                            point.Intensity = Math.Min(1.0f, option.Intensity * point.Intensity);
                                        }
                                    }



                                }
                            }
                        }
                    }
                }
            }
            return newProject;
        }
        
        /// <summary>
        /// The JSON round trip keeps only what Json.NET serializes, and T must be deserializable;
        /// ConvertTo relies on the copy being independent so the caller's Project is not mutated.
        /// </summary>
        public static T DeepCopy<T>(T obj)
        {
            // 주어진 Project 타입의 인스턴스 불변성을 유지하기 위해
            // json.net 라이브러리의 Serializer을 이용하여 Deep copy를 합니다
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj));
        }

        /// <summary>
        /// PathMode를 실제 좌표값과 위치에 맞게 변환
        /// </summary>
        public static Dictionary<PositionType, PathPoint> ConvertWithOption(PositionType pos, PathPoint point, RotationOption option)
        {
            // Y is shifted down by OffsetY, and a result outside 0..1 returns null, which TryApply
            // treats as a dropped point; for example, Y 0.2 with OffsetY 0.5 gives -0.3.
            var y = point.Y - option.OffsetY;

            if (y < 0 || y > 1)
            {
                return null;
            }
            var result = new Dictionary<PositionType, PathPoint>();
           
            switch (pos)
            {
                case PositionType.VestFront:
                {
                    float rawX = point.X;
                    // Front X from 0 to 1 maps onto ring units 3.5 down to 0.5, that is 157.5°
                    // down to 22.5°, before OffsetAngleX rotates it.
                    float angle = (-3 * rawX + 3.5f) / 8.0f * 360f + option.OffsetAngleX;
                    // Taking the fractional part of angle/360 and multiplying by 8 wraps any
                    // angle, negative included, into ring units 0..8. For example, front X 0
                    // rotated by 270° gives 427.5°, fraction 0.1875 and value 1.5, which Backward
                    // maps to front x ≈ 0.667 at full share.
                    var backwardResult = Backward((angle / 360f - (float)Math.Floor(angle / 360f)) * 360f * 8f / 360f);

                    foreach (var backwardPair in backwardResult)
                    {
                        float x = backwardPair.Value.Item1;
                        // The share from Backward scales the point intensity, which is then
                        // rounded to an integer: intensity 100 with share 0.25 becomes 25.
                        double intensity = (backwardPair.Value.Item2 * point.Intensity);
                        result[backwardPair.Key] = new PathPoint(x, y, (int)Math.Round(intensity), 3);
                    }

                    break;
                }
                case PositionType.VestBack:
                {
                    float rawX = point.X;
                    // Back X from 0 to 1 maps onto ring units 4.5 up to 7.5 (202.5° to 337.5°),
                    // the range Backward assigns to VestBack.
                    float angle = (3 * rawX + 4.5f) / 8.0f * 360f + option.OffsetAngleX;
                    var backwardResult = Backward((angle / 360f - (float)Math.Floor(angle / 360f)) * 360f * 8f / 360f);

                    foreach (var backwardPair in backwardResult)
                    {
                        float x = backwardPair.Value.Item1;
                        double intensity = (backwardPair.Value.Item2 * point.Intensity);
                        result[backwardPair.Key] = new PathPoint(x, y, (int)Math.Round(intensity), 3);
                    }

                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// 모든 sensor가 8각형의 순서로 360도 축을 따라 배치되어 있다고 가정, sensor들이 0 도에서 시작한다고 가정하는 경우
        /// PathMode의 X 값과, 각 sensor의 Intensity로 환산하는 로직
        /// Item1이 0,1의 값으로 time interval을 위한 x 값으로, Item2가 0.0~1.0으로 ContourMode의 intensity 값으로 사용됩니다.
        /// </summary>
        public static Dictionary<PositionType, Tuple<float, float>> Backward(float value)
        {
            var result = new Dictionary<PositionType, Tuple<float, float>>();

            // Values in [0, 0.5) and [7.5, 8) form the seam where front and back both sit at x 1
            // and share intensity linearly; value 0.2 gives front 0.7 and back 0.3.
            if (value < 0.5)
            {
                result[PositionType.VestFront] = new Tuple<float, float>(1, 1.0f * (value + 0.5f));
                result[PositionType.VestBack] = new Tuple<float, float>(1, 1.0f * (0.5f - value));
            }
            else if (value <= 3.5)
            {
                // From 0.5 to 3.5 only the front is driven, with x falling linearly from 1 to 0;
                // value 2 gives x 0.5.
                var wantSetForTimeInterval = -(value - 3.5f) / 3.0f;
                result[PositionType.VestFront] = new Tuple<float, float>(wantSetForTimeInterval, 1);
            }
            else if (value < 4.5)
            {
                // This is the seam at x 0 between 3.5 and 4.5; value 4.0 gives each side a share
                // of 0.5.
                result[PositionType.VestBack] = new Tuple<float, float>(0, 1.0f * (value - 3.5f));
                result[PositionType.VestFront] = new Tuple<float, float>(0, 1.0f * (4.5f - value));
            }
            else if (value < 7.5)
            {
                var wantSetForTimeInterval = (value - 4.5f) / 3.0f;

                result[PositionType.VestBack] = new Tuple<float, float>(wantSetForTimeInterval, 1);
            }
            else
            {
                result[PositionType.VestFront] = new Tuple<float, float>(1, 1.0f * (value - 7.5f));
                result[PositionType.VestBack] = new Tuple<float, float>(1, 1.0f * (8.5f - value));
            }
            return result;
        }

        /// <summary>
        /// PathMode의 모드에 따른 intensity 값 변환 처리를 합니다.
        /// </summary>
        /// <param name="playbackType">PathMode에 정의된 playback type</param>
        /// <param name="ratio">PathMode point들의 time 간격</param>
        /// <param name="intensity">PathMode point들의 기존 intensity 값.</param>
        /// <returns></returns>
       public static double ApplyPlayback(PlaybackType playbackType, double ratio, double intensity)
        {
            // Shapes intensity by ratio: PLAYBACK_1 ramps up, PLAYBACK_2 ramps down, and
            // PLAYBACK_3 peaks at ratio 0.5 (ratio 0.25 gives half intensity); any other type
            // leaves intensity unchanged.
            switch (playbackType)
            {
                case PlaybackType.PLAYBACK_1:
                   return intensity * ratio;
                case PlaybackType.PLAYBACK_2:
                    return intensity * (1 - ratio);
                case PlaybackType.PLAYBACK_3:
                    return intensity * (-Math.Abs(2 * ratio - 1) + 1);
                default:
                    return intensity;
            }
        }

        private static void TryAdd(PositionType type, PathPoint point, Dictionary<PositionType, List<PathPoint>> target)
        {
            // The list is created on first use, and repeated points are appended rather than
            // merged.
            if (!target.ContainsKey(type))
            {
                target[type] = new List<PathPoint>();
            }

            target[type].Add(point);
        }

        public static void TryApply(PositionType type, PathPoint point, RotationOption option, Dictionary<PositionType, List<PathPoint>> target)
        {
            if (type != PositionType.VestFront && type != PositionType.VestBack)
            {
                TryAdd(type, point, target);
                return;
            }
            var dic = ConvertWithOption(type, point, option);
            // A null result means the shifted Y fell outside 0..1, so nothing is added.
            if (dic != null)
            {
                foreach (var pair in dic)
                {
                    TryAdd(pair.Key, pair.Value, target);
                }
            }
        }
    }
}
