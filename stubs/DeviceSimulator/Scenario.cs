// Stands in for the radar and PTZ camera devices, which cannot be had here:
// reads the scenario file that says what the simulated radar sees.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DeviceSimulator
{
    internal class Scenario
    {
        public List<SceneObject> Objects { get; } = new List<SceneObject>();

        /// <summary>
        ///     Filter area polygons, each point as its x and y text (radar metres).
        /// </summary>
        public List<string[][]> FilterAreas { get; } = new List<string[][]>();

        public List<SceneEvent> Events { get; } = new List<SceneEvent>();

        public static Scenario Read(string file)
        {
            var scenario = new Scenario();
            if (file == null)
            {
                return scenario;
            }

            foreach (var line in File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                switch (words[0])
                {
                    case "object":
                        scenario.Objects.Add(new SceneObject
                        {
                            Id = words[1],
                            Class = words[2],
                            X = Number(words[3]),
                            Y = Number(words[4]),
                            VelocityX = Number(words[5]),
                            VelocityY = Number(words[6]),
                            ScenarioIds = words.Skip(7).ToArray()
                        });
                        break;
                    case "filter":
                        scenario.FilterAreas.Add(words.Skip(1).Select(p => p.Split(',')).ToArray());
                        break;
                    case "event":
                        scenario.Events.Add(new SceneEvent
                        {
                            Seconds = Number(words[1]),
                            Topic = words[2],
                            Source = Items(words[3]),
                            Data = Items(words[4])
                        });
                        break;
                    default:
                        throw new FormatException("Unknown scenario line: " + line);
                }
            }

            scenario.Events.Sort((a, b) => a.Seconds.CompareTo(b.Seconds));
            return scenario;
        }

        private static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        private static string[][] Items(string text)
        {
            return text == "-" ? new string[0][] : text.Split(',').Select(i => i.Split(new[] { '=' }, 2)).ToArray();
        }

        internal class SceneObject
        {
            public string Id { get; set; }

            public string Class { get; set; }

            public double X { get; set; }

            public double Y { get; set; }

            public double VelocityX { get; set; }

            public double VelocityY { get; set; }

            public string[] ScenarioIds { get; set; }
        }

        internal class SceneEvent
        {
            public double Seconds { get; set; }

            public string Topic { get; set; }

            /// <summary>
            ///     Name and value of each source item.
            /// </summary>
            public string[][] Source { get; set; }

            public string[][] Data { get; set; }
        }
    }
}
