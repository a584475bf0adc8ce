#!/usr/bin/env bash
# Stand-in for Chrome's side of native messaging: starts the built host with the origin as its
# argument, writes the request ($1) with its 4-byte little-endian length on the host's standard
# input, and prints the reply without its prefix. $2 is the origin.
export LC_ALL=C
pedido=$1 n=${#1}
{ for d in 0 8 16 24; do printf "\\$(printf %o $((n >> d & 255)))"; done; printf %s "$pedido"; } |
  "$(dirname "$0")/../src/bin/Debug/net10.0/FixarrMensajero" "${2:-chrome-extension://abcdefghijklmnopabcdefghijklmnop/}" |
  { n=$(head -c 4 | od -An -tu4); head -c $n; echo; }
