/*
 * Declares the handler signature for received text lines, passing along the sending ServerThread.
 */
using BRIVEREL;

public delegate void LineReceive(ServerThread Sender, string Data);
