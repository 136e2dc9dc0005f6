namespace EvdeRex.Core;
