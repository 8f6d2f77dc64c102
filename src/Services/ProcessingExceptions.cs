/*
 * Declares two sealed exception types that carry only a message.
 */
using System;

namespace AudioFinish.Services;

public sealed class VideoSyncException : Exception { public VideoSyncException(string message) : base(message) { } }
public sealed class UnmeasurableLoudnessException : Exception { public UnmeasurableLoudnessException(string message) : base(message) { } }
