/*
 * Playback view model for the VXT2 that adds nothing to PlaybackViewModel; the constructor only
 * passes the playback model to the base class.
 */
using System.Linq.Expressions;
using System.Windows;
using System.ComponentModel.Composition;
using Caliburn.Micro;
using Microsoft.Win32;
using SignalStudio.Framework.Results;
using SignalStudio.Engine;
using SignalStudio.Engine.Base;
using SignalStudio.Controls;
using SignalStudio.Hardware;

namespace SignalStudio.Hardware.Playback
{
    public class VXT2PlaybackViewModel2 : PlaybackViewModel
    {
        public VXT2PlaybackViewModel2(PlaybackModel playbackModel)
            : base(playbackModel)
        {
        }     
    }
}
