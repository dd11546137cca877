#!/usr/bin/env bash
# Creates (up) or deletes (down) the network namespaces A (devices: 169.254.77.1, .3, .4) and
# B (client: 169.254.77.2), joined by a veth pair, so that multicast and broadcast stay inside them,
# and C, with no network.
set -e
case "$1" in
up)
    ip netns add A
    ip netns add B
    ip link add vA netns A type veth peer name vB netns B
    for a in 1 3 4; do ip -n A addr add 169.254.77.$a/24 dev vA; done
    ip -n B addr add 169.254.77.2/24 dev vB
    for n in A B; do
        ip -n $n link set lo up
        ip -n $n link set v$n up
        ip -n $n route add 224.0.0.0/4 dev v$n
        ip -n $n route add default dev v$n
    done
    # C: no network at all
    ip netns add C
    ip -n C link set lo up
    ;;
down)
    # end the stand-ins a test left running in A
    for p in $(ip netns pids A 2>/dev/null); do kill $p; done
    ip netns del A 2>/dev/null || true
    ip netns del B 2>/dev/null || true
    ip netns del C 2>/dev/null || true
    ;;
*)
    echo "usage: $0 up|down" >&2
    exit 2
    ;;
esac
