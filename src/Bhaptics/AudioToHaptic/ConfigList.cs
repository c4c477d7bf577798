/*
 * Builds the list of built-in haptic presets from embedded resource strings. Each preset pairs a
 * display name and description with JSON text. The constructor parses that text with
 * FileUtils.LoadConfigs and wraps each result in a ConfMap, in declaration order. All parsing
 * happens once, at construction, and callers then read the public List.
 */
using Bhaptics.AudioToHaptic;
using AudioTest;
using AudioTest.Utils;
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Bhaptics.AudioToHaptic
{
    class ConfigList
    {
        public List<ConfMap> List { get; set; }
        ILog _logger = LogManager.GetLogger(typeof(ConfigList));

        /// <summary>
        /// Field initializers run before the constructor body, so this list is filled when the loop
        /// reads it. Each description is pre-formatted text with embedded newlines and indentation.
        /// </summary>
        List<Conf> files = new List<Conf>
            {
                new Conf
                {
                    ConfName = "Action Gameplay", 
                    ConfDescription = " - Configuration emphasising loud and deep sounds such as \n   gun shots and explosions. \n - Ideal for Action and FPS Gameplay.",
                    ConfString = TorviLor.Properties.Resources._01_ActionGame
                },
                new Conf
                {
                    ConfName = "Concert Bass", 
                    ConfDescription = " - Configuration emphasising the bass notes of music, as if\n    you are at a concert and can feel the thump of the speakers.\n - Ideal for Rhythm games, to feel the rhythm and flow \n   of the music, as well as for concert-like experiences.",
                    ConfString = TorviLor.Properties.Resources._02_Bass
                },
                new Conf
                {
                    ConfName = "Detailed Melody", 
                    ConfDescription = " - Configuration which emphasises the vocal and melodic \n   details of music, particularly the high notes.\n - Ideal for feeling instrumental or vocal parts of music.",
                    ConfString = TorviLor.Properties.Resources._03_Melody
                },
                new Conf
                {
                    ConfName = "No Background", 
                    ConfDescription = " - Configuration with increased sensitivity to reduce noise \n   from background music, such as when in a lobby.\n - Ideal for when you do not want to feel the background\n   music of a scene.",
                    ConfString = TorviLor.Properties.Resources._04_NoBackground
                },
            };
        public ConfigList()
        {
            try
            {
                // The list is created before any parsing. If one preset fails, the presets before
                // it stay in List and the ones after it are skipped.
                List = new List<ConfMap>();
                foreach (var file in files)
                {
                    var config = FileUtils.LoadConfigs(file.ConfString);
                    var map = new ConfMap { Name = file.ConfName, Config = config, Description = file.ConfDescription };
                    List.Add(map);
                }
                _logger.Info("Loaded");
            }
            catch (Exception e)
            {
                // The exception is logged rather than rethrown, so construction completes,
                // possibly with a partial list.
                _logger.Error("file " + e.Message, e);
            }
        }
    }

    /// <summary>
    /// Holds a preset's raw source text and labels. ConfMap is the parsed form that the class
    /// exposes.
    /// </summary>
    class Conf
    {
        internal string ConfName { get; set; }
        internal string ConfDescription { get; set; }
        internal string ConfString { get; set; }
    }

    public class ConfMap
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public AudioTest.Config Config { get; set; }
    }
}
