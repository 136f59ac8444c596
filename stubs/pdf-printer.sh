#!/usr/bin/env bash
# Stand-in for the printer (a device, not rebuilt): a CUPS queue named PDF on Debian's cups-pdf,
# set as the default printer. Each print job lands as a PDF in the folder below.
# Needs root and the packages cups, cups-client and printer-driver-cups-pdf.
set -e
OUT=/var/spool/pdf-printer
mkdir -p "$OUT" && chmod 1777 "$OUT"
sed -i "s|^#\?Out .*|Out $OUT|" /etc/cups/cups-pdf.conf
running() { lpstat -r 2>/dev/null | grep -qx 'scheduler is running'; }
running || cupsd
for i in $(seq 50); do running && break; sleep 0.2; done
lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
lpadmin -d PDF
echo "pdf-printer: queue PDF is the default printer; its PDFs land in $OUT"
