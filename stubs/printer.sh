#!/usr/bin/env bash
# Stand-in for the printer: Debian's CUPS with the cups-pdf printer "PDF", which writes each print
# job as a PDF into ~/PDF. Also installs libgdiplus (System.Drawing on Linux), fonts-wqy-microhei
# (Chinese glyphs, which libgdiplus takes for any font that lacks them, as GDI+ does on Windows)
# and poppler-utils (pdfinfo, pdftotext, used by the tests). Safe to run more than once.
set -e
SUDO=""
[ "$(id -u)" -eq 0 ] || SUDO="sudo"

packages="cups printer-driver-cups-pdf libgdiplus fonts-wqy-microhei poppler-utils"
missing=""
for p in $packages; do
    dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
done
if [ -n "$missing" ]; then
    $SUDO apt-get update -q
    DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -q --no-install-recommends $missing
fi

# Name every output file "<title>-job_<id>.pdf", so that no job overwrites another's file.
$SUDO sed -i 's/^#\?Label .*/Label 2/' /etc/cups/cups-pdf.conf

if ! pgrep -x cupsd >/dev/null; then
    $SUDO cupsd
fi
for _ in $(seq 1 30); do
    lpstat -r >/dev/null 2>&1 && break
    sleep 1
done

if ! lpstat -p PDF >/dev/null 2>&1; then
    $SUDO lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_noopt.ppd
fi
$SUDO lpadmin -d PDF
$SUDO cupsenable PDF
$SUDO cupsaccept PDF
