namespace TMAnalyzer.Importers.Hcp4;

/// <summary>
/// One EVTB record (ST 1.8.2 6.3.2.b): task lifecycle as the application saw it.
/// The tick is the DMA FIFO drain time, so it is already in application
/// coordinates and needs no extrapolation.
/// </summary>
/// <remarks>
/// "Task stop" is emitted at the entry of the dispatch RPC rather than when the
/// activation actually suspends, so the pair window contains the dispatch
/// latency with it. That makes runtimes a little pessimistic and the stop times
/// of interfering tasks slightly late. Do no guard band derivation from the
/// stop side of Evtb alone.
/// </remarks>
public readonly record struct EvtbEvent(
   long Ts,
   byte TaskId,
   byte Transition,
   ushort Buf,
   uint Extra);
