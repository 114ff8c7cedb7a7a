#!/usr/bin/env python3
"""Stand-in for the ONGO terminal (a Datecs card device on a serial port), so the library can be tried without one.

It opens a pseudo-terminal, links its device at the path given as the argument, prints that path and answers
each <STXN>type|fields<ETXN> request with one <STXN>answer<ETXN>, half a second later. Every card is the same
test card and every sale is approved; it remembers the sales for refunds, lookups (type 8) and the settlement
reports.
It runs until it is ended (Ctrl+C or a kill). With a second argument, SECONDS, it sends each answer in two parts
that many seconds apart, as a slow line can.
"""
import datetime, itertools, os, pty, random, signal, sys, time, tty

CARD, NAME, BATCH = "XXXXXXXXXXXX1234", "TEST CARD", "000001"
sequence = itertools.count(1)
done = []  # the approved sales: invoice, amount, rrn, auth, stan, date and time


def new_rrn():
    return "%08d%04d" % (int(time.time()) % 10**8, next(sequence) % 10**4)


def sale_form(sale):
    return "~".join(["00", sale["date"], sale["time"], sale["rrn"], sale["auth"], BATCH, sale["stan"], CARD, NAME, sale["invoice"]])


def find(key, value):
    return next((sale for sale in reversed(done) if sale[key] == value), None)


def answer(request):
    kind, _, rest = request.partition("|")
    fields = rest.split("|")
    if kind in ("2", "4") and len(fields) == 2:
        now = datetime.datetime.now()
        rrn = new_rrn()
        done.append(dict(invoice=fields[0], amount=fields[1], rrn=rrn, auth="%06d" % random.randrange(10**6),
                         stan=rrn[-6:], date=now.strftime("%d/%m/%Y"), time=now.strftime("%H:%M:%S")))
        return sale_form(done[-1])
    if kind == "3":
        sale = find("rrn", fields[0])
        return "~".join(["00", new_rrn(), sale["amount"], CARD, NAME]) if sale else "TRANSACTION FAILED"
    if kind == "8":
        sale = find("invoice", fields[0])
        return sale_form(sale) if sale else "TRANSACTION FAILED"
    if request == "6|LastSettlementSummary":
        return "00~%d~%d" % (len(done), sum(int(sale["amount"]) for sale in done))
    if request == "7|LastSettlementDetails":
        return "00~" + "~".join(",".join([sale["invoice"], sale["rrn"], sale["amount"]]) for sale in done)
    return "ERROR"


def main():
    link = sys.argv[1]
    pause = float(sys.argv[2]) if len(sys.argv) > 2 else 0
    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print(link, flush=True)
    pending = b""
    try:
        while True:
            pending += os.read(master, 1024)
            while b"<ETXN>" in pending:
                request, _, pending = pending.partition(b"<ETXN>")
                request = request.decode("ascii", "replace").split("<STXN>")[-1]
                reply = ("<STXN>" + answer(request) + "<ETXN>").encode("ascii")
                time.sleep(0.5)  # a terminal answers only once the request has crossed its 9600-baud line
                if pause:
                    os.write(master, reply[:len(reply) // 2])
                    time.sleep(pause)
                    reply = reply[len(reply) // 2:]
                os.write(master, reply)
    except KeyboardInterrupt:
        pass
    finally:
        os.remove(link)


if __name__ == "__main__":
    main()
