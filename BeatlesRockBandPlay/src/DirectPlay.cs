/*
 * Starts the game straight from saved settings and shows a message box on every outcome except a
 * successful start.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.IO;
using System.Linq;using System.Windows.Forms;using Microsoft.Win32;
using BeatlesLauncher;

namespace BeatlesLauncher{
/// <summary>
/// Exit codes are 0 when started, 1 when a beatlesrockband-guitar process already runs, 2 when
/// GameFiles.Check reports not ready, and 3 for any exception, including Start returning null.
/// </summary>
static class DirectPlay{[STAThread]static int Main(){try{if(Process.GetProcessesByName("beatlesrockband-guitar").Length>0){MessageBox.Show("The game is already running.","The Beatles: Rock Band",MessageBoxButtons.OK,MessageBoxIcon.Information);return 1;}var s=GameFiles.LoadSettings();var c=GameFiles.Check(s.XexPath);if(!c.Ready){MessageBox.Show("Open BeatlesRockBandLauncher.exe first to choose your game and settings.\n\n"+c.Message,"The Beatles: Rock Band",MessageBoxButtons.OK,MessageBoxIcon.Information);return 2;}var process=GameFiles.Start(s,c.Root);if(process==null)throw new Exception("Windows could not start the game.");return 0;}catch(Exception ex){MessageBox.Show("Could not start the game.\n\n"+ex.Message,"The Beatles: Rock Band",MessageBoxButtons.OK,MessageBoxIcon.Error);return 3;}}}}
