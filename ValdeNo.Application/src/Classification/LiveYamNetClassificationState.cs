/*
 * States of live classification, numbered from 1 and starting with Waiting.
 */
using System.Runtime.CompilerServices;
using ValdeNo.Core.Audio;
using ValdeNo.Core.Monitoring;
using ValdeNo.Core.Time;
using ValdeNo.Dsp.ClassificationInput;

namespace ValdeNo.Application.Classification;

public enum LiveYamNetClassificationState
{
    Waiting = 1,
    Classified,
    Unknown,
    Unavailable
}
