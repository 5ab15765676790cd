#!/bin/sh
# Two machines on this one host: the stand-in control server, P2P servers (which know
# the machines Register adds to their passwords file) and daytime server on this host, and two
# backup services ("a" and "b"), each in its own mount namespace where its own
# folders stand over /usr/share/DigitalLifeboat, /usr/share/TormeTec, /usr/share/NetFw and
# /LifeboatStorage, each registered with the stand-in under the account alice:secret.
# Run as root from the repository root after `dotnet build SOLROTIA.slnx -c Release`:
#   stubs/two-machines.sh start <folder>   folder goes into a's backup set
#   stubs/two-machines.sh status           b's stored frags, a's drop boxes, the server's view
#   stubs/two-machines.sh restart a|b       the service again, as registered (B_ROOT_MB=<n>: b's drive C: n MB)
#   stubs/two-machines.sh stop
# Everything lives under $TWO_MACHINES (default /tmp/solrotia-two); <dir>/<m>/TormeTec/Logs has the logs.
set -e
R=${TWO_MACHINES:-/tmp/solrotia-two}
W=$(pwd)
SHARED="/usr/share/DigitalLifeboat /usr/share/TormeTec /usr/share/NetFw /LifeboatStorage"

machine() { # name [folder]: register (not on restart), fill the backup set, start the service, in a new mount namespace
    M=$R/$1
    if [ -z "$RESTART" ]; then
        mkdir -p $M/svc
        cp -r $W/001_DataProtectionService/bin/Release/net48/. $M/svc/
        sed -i 's|</configuration>|<appSettings><add key="P2PServerHost" value="127.0.0.1"/><add key="TimeServerHost" value="127.0.0.1"/></appSettings></configuration>|' $M/svc/DataProtectionService.exe.config
    fi
    MOUNTS=""
    for d in $SHARED; do
        mkdir -p $d $M/$(basename $d)
        MOUNTS="$MOUNTS mount --bind $M/$(basename $d) $d;"
    done
    CHROOT=""
    if [ "$1" = b ] && [ -n "$B_ROOT_MB" ]; then # b's drive C: (its root) an ext4 image of B_ROOT_MB MB, the system's folders bound in
        mkdir -p $M/root
        truncate -s ${B_ROOT_MB}M $M/root.img && mkfs.ext4 -q -F $M/root.img
        MOUNTS="$MOUNTS mount -o loop $M/root.img $M/root; cp -a /bin /lib /lib64 /sbin $M/root/;
            for d in /usr /etc /dev /proc /sys /run /tmp /root $(dirname $W) $SHARED; do mkdir -p $M/root\$d; mount --rbind \$d $M/root\$d; done;"
        CHROOT="chroot $M/root"
    fi
    INCLUDE=""
    [ -n "$2" ] && INCLUDE="mono $W/stubs/BackupSet/bin/Release/net48/BackupSet.exe include $2;"
    REGISTER="MONO_IOMAP=all mono $W/stubs/Register/bin/Release/net48/Register.exe localhost:8731 alice secret $1 $R/passwords &&"
    [ -n "$RESTART" ] && REGISTER=""
    unshare -m --propagation private sh -c "$MOUNTS
        $REGISTER
        $INCLUDE
        $CHROOT sh -c 'cd $M/svc && MONO_IOMAP=all mono-service -l:$M/service.lock -d:$M/svc DataProtectionService.exe'"
}

case "$1" in
start)
    [ -d "$2" ] || { echo "usage: $0 start <folder>"; exit 2; }
    mkdir -p $R/cs
    cp -r $W/stubs/ControlServer/bin/Release/net48/. $R/cs/
    sed -i 's|key="Accounts" value=""|key="Accounts" value="alice:secret"|' $R/cs/ControlServer.exe.config
    (cd $R/cs && exec mono ControlServer.exe > $R/cs.out 2>&1 < /dev/null) & echo $! > $R/cs.pid
    (exec mono $W/stubs/P2PServers/bin/Release/net48/P2PServers.exe 127.0.0.1 $R/passwords > $R/p2p.out 2>&1 < /dev/null) & echo $! > $R/p2p.pid
    (exec mono $W/stubs/TimeServer/bin/Release/net48/TimeServer.exe 13 127.0.0.1 > $R/time.out 2>&1 < /dev/null) & echo $! > $R/time.pid
    until grep -q listening $R/cs.out 2>/dev/null; do sleep 1; done
    machine b
    machine a "$(realpath "$2")"
    echo "started; the services' workers begin 4 minutes after their start"
    ;;
status)
    echo "b's repository and dictionaries:"
    find $R/b/LifeboatStorage \( -name '*.rep' -o -name '*.dict' \) -printf '  %s bytes %P\n'
    echo "frags left in a's drop boxes: $(find $R/a/LifeboatStorage -path '*Outgoing*' -name '*.Jacket*' | wc -l)"
    echo "control server (machine: allows storage, source files, its storage machines, its source machines):"
    sed 's/></>\n</g' $R/cs/ControlServerState.xml | awk -F'[<>]' '
        $2 == "AllowStorage" { allow = $3; files = 0; list = ""; storage = ""; source = "" }
        $2 == "FriendlyName" { name = $3 }
        $2 ~ /ServerSourceFile2$/ && $2 !~ /^\// { files++ }
        $2 == "SourceMachines" || $2 == "StorageMachines" { list = $2 }
        $2 == "/SourceMachines" || $2 == "/StorageMachines" { list = "" }
        $2 ~ /guid$/ && list == "SourceMachines" { source = source " " $3 }
        $2 ~ /guid$/ && list == "StorageMachines" { storage = storage " " $3 }
        $2 == "StorageName" { print "  " name " " $3 ": " allow ", " files ", [" storage " ], [" source " ]" }'
    ;;
restart)
    # The machine's service again, as registered, after a's or b's databases were edited for a try
    [ "$2" = a ] || [ "$2" = b ] || { echo "usage: $0 restart a|b"; exit 2; }
    kill -TERM $(cat $R/$2/service.lock) 2>/dev/null || true
    while [ -f $R/$2/service.lock ] && kill -0 $(cat $R/$2/service.lock) 2>/dev/null; do sleep 1; done
    rm -f $R/$2/service.lock
    RESTART=1 machine $2
    ;;
stop)
    for m in a b; do [ -f $R/$m/service.lock ] && kill -TERM $(cat $R/$m/service.lock) || true; done
    kill $(cat $R/cs.pid) $(cat $R/p2p.pid) $(cat $R/time.pid) 2>/dev/null || true
    ;;
*)
    echo "usage: $0 start <folder> | status | restart a|b | stop"; exit 2
    ;;
esac
